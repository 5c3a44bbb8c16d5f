using Octopus.Colori.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Octopus.Colori.Core.Publish;

/// <summary>
/// Target size for a publish job; the ScaleTo options scale along the named axis.
/// </summary>
public enum Resize {
    None,
    To4K,
    ToUHD,
    ToHD,
    ScaleToWidth,
    ScaleToHeight
}

/// <summary>
/// Publisher lifecycle, moving from Idle through Queued and InProgress to Completed or Failed.
/// </summary>
public enum State {
    Idle, //initial state
    Queued, //prepared to start publishing
    InProgress, //encoding
    Completed,
    Failed,
    Publishing = InProgress,
    Running = InProgress,
    Published = Completed
}

/// <summary>
/// Runs a queue of publishable items as publish jobs, reporting overall and per-item progress
/// through events.
/// </summary>
public interface IPublisher {  
    IReadOnlyList<IPublishable> Items { get; }

    // The state of the publisher.
    //
    State State { get; }

    // True when we are in the process of aborting an ongoing
    // publish job. When this returns false, the abort process has
    // completed and new publish tasks may be dispatched.
    //
    bool IsAborting { get; }

    // The estimated remaining time of an in-progress publish, or
    // null when undefined/unavailable etc.
    //
    TimeSpan? EstimatedRemaining { get; }

    // Fires when publish-work commences.
    //
    event EventHandler Started;

    // Fires when publish-work ceases.
    //
    event EventHandler Stopped;

    // Fires to indicate publish progress, not generally intended for
    // UI consumption (too much interactiong with the UI dispatcher).
    //
    event EventHandler<Progress> Progressed;

    // Indicates input item has been completely published, happens
    // when the publish job has completed, the item has failed, or
    // when the item has been removed without failure or completion.
    //
    event EventHandler Completed;

    // Fires when the current publish job has aborted.
    //
    event EventHandler Aborted;

    // Fires when a job has failed due to e.g. encountering an item in
    // the queue that is already in the published to-share folder, or
    // due to remote/network connectivity issues etc.
    //
    event EventHandler<string> Failed;

    /// <summary>
    /// Per-item events pair the item with its progress, its published location or a failure
    /// message.
    /// </summary>
    event EventHandler<IPublishable> ItemStarted;
    event EventHandler<Tuple<IPublishable, Progress>> ItemProgressed;
    /// <summary>
    /// The Uri is where the finished item was published.
    /// </summary>
    event EventHandler<Tuple<IPublishable, Uri>> ItemCompleted;
    event EventHandler<Tuple<IPublishable, string>> ItemFailed;

    /** Transform the given input queue into a sequence of publish-jobs.
     */
    Task Publish(ILicense license, IUser user, IConfiguration configuration,
        Octopus.Colori.GPU.Compute.IContext computeContext, IList<IPublishable> items,
        Func<IReadOnlySet<string>, Task<bool>>? overwriteConfirmation = null);

    /** Cancel and reset the published/input queues.
     *
     * The Aborted event fires when all outstanding publish work has
     * been cancelled.
     */
    void Abort();
}
