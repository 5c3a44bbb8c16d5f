/*
 * Holds the publish flag, state and progress for an item. The state and progress setters raise
 * their events only when the value actually differs. Subclasses provide the publisher that does
 * the work.
 */
using Octopus.Colori.Core.Publish;

namespace Octopus.Colori.Core.Project;
using State = Octopus.Colori.Core.Publish.State;

public abstract class Publishable : IPublishable {
    
    public bool Publish { get; set; }
    
    public State PublishState {
        get => publishState;
        set {
            if (publishState != value) {
                publishState = value;
                PublishStateChanged?.Invoke(this, value);
            }
        }
    }
    private State publishState;

    public Progress PublishProgress {
        get => publishProgress;
        set {
            if (publishProgress != value) {
                publishProgress = value;
                PublishProgressChanged?.Invoke(this, value);
            }
        }
    }
    private Progress publishProgress;

    public abstract IItemPublisher CreatePublisher();

    public event EventHandler<State>? PublishStateChanged;
    public event EventHandler<Progress>? PublishProgressChanged;

    /// <summary>
    /// Defaults every new item to publishable, Idle, with zero progress; no handler can be attached
    /// yet, so these assignments notify no one.
    /// </summary>
    protected Publishable() {
        Publish = true;
        PublishState = State.Idle;
        PublishProgress = new Progress(0.0f);
    }
}
