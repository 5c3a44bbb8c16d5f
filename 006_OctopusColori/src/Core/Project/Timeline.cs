using System.ComponentModel;

using Octopus.Colori.Correction;
using Octopus.Colori.Core.IO;
using Octopus.Colori.Core.Maths;

namespace Octopus.Colori.Core.Project;

/// <summary>
/// [Situation:] Timeline and clip behaviours need a common interface for use in Playback.
/// [Change] IClip was introduced.
/// [Situation:] Image clips needed a shared interface to IVideoClip.
/// [Change:] IImageClip was introduced.
/// [Situation:] Timeline playback rate accessor needed.
/// [Change:] IVideoClip was introduced.
/// </summary>
public class Timeline : IVideoClip
{
    public ClipStatus Status => ClipStatus.Ok;

    public event EventHandler<IVideoClip>? PlaybackRateChanged;

    public bool Selected { get; set; }

    public string Name { get; private set; }

    public string? DiskPath => null;

    public Essence Essence => Essence.Timeline;

    public bool Valid => true;

    public Container Container => Container.Timeline;

    public IFolder? Parent { get; set; }

    public Guid Guid { get; private set; }

    public IMetadata Metadata { get; private set; }

    public IState CorrectionState { get; private set; }

    /// <summary>
    /// A plain property with no change check: setting it never raises PlaybackRateChanged, so
    /// listeners do not follow timeline rate changes.
    /// </summary>
    public Rational? PlaybackRate { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Timeline(string name)
    {
        Name = name;
        Guid = Guid.NewGuid();

        CorrectionState = new Correction.State();
        // Any change to the correction state is raised as a change of the CorrectionState
        // property.
        CorrectionState.StateChanged += (s, e) => PropertyChanged?.Invoke(this, new(nameof(CorrectionState)));
    }
    /// <summary>
    /// Keeps the stored Guid so references to this timeline stay valid after loading.
    /// </summary>
    public Timeline(IEffectCache effectCache, SerializableTimeline serializable)
    {
        Name = serializable.Name;
        Guid = serializable.Guid;

        CorrectionState = new Correction.State(serializable.CorrectionState, effectCache);
        CorrectionState.StateChanged += (s, e) => PropertyChanged?.Invoke(this, new(nameof(CorrectionState)));
    }

    /// <summary>
    /// A timeline has no disk file, so touching, validating and reading metadata always succeed.
    /// </summary>
    public Error Touch()
    {
        return Error.None;
    }

    public Error Validate(ILicense license)
    {
        return Error.None;
    }

    public Error ReadMetadata(ILicense license, uint? frame = null)
    {
        return Error.None;
    }

    /// <summary>
    /// A timeline has no playback of its own.
    /// </summary>
    public Playback.IPlayback CreatePlayback(GPU.Compute.IContext computeContext, Audio.IContext audioContext, SynchronizationContext presentationContext)
        => throw new NotSupportedException("A timeline cannot be played");

    public IReadOnlyCollection<SerializableItem> Serialize(string path)
    {
        // A timeline serialises to exactly one item.
        return [new SerializableTimeline(path, this)];
    }
}
