/*
 * Runs a batch publish. It refuses outputs that would overwrite a project source file and can ask
 * before replacing existing files. It then creates one item publisher per item and runs them in
 * turn on a background task. Item events are forwarded as the Item* events, and Progress and
 * EstimatedRemaining are computed on each read from every publisher's WorkSize and its item's
 * state. Abort sets IsAborting and forwards to each publisher. The background task resets State
 * and IsAborting and raises Stopped when it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Colori.Core.Project;
using Octopus.Colori.GPU.Compute;
using DotNext.Collections.Generic;

namespace Octopus.Colori.Core.Publish;

public class PublishSourceOverwriteException(IReadOnlyList<string> paths) : Exception
{
    public IReadOnlyList<string> Paths { get; } = paths;

    /// <summary>
    /// Shows at most six paths. With exactly seven it shows all seven rather than a "...1 more"
    /// line, and with ten it shows six plus "...4 more".
    /// </summary>
    public override string Message
    {
        get
        {
            var multi = Paths.Count > 1;
            var message = $"Can't write to the following file{(multi ? "s" : "")} as {(multi ? "they exist" : "it exists")} in the project:\n";
            var max = 6;
            if (Paths.Count == max + 1)
                max += 1;
            foreach (var path in Paths.Take(max))
                message += "\n" + path;
            if (Paths.Count > max)
                message += $"\n...{Paths.Count - max} more";
            message += multi ? "\n\nPlease change the output location." : "\n\nPlease change the output location or filename.";
            return message;
        }
    }
}

public class Publisher : IPublisher
{
    // IO
    public IReadOnlyList<IPublishable> Items { get; private set; }

    // State

    public State State { get; private set; }
    public bool IsAborting { get; private set; }

    // Progress

    public Progress Progress
    {
        // Queued items add only to the total, while Failed items count as fully done so the bar
        // can still reach the end. For example, WorkSize 2 completed plus WorkSize 2 at 50% gives
        // (2+1)/4 = 0.75. Zero total work yields 0.
        get {
            double totalWork = 0;
            double completedWork = 0;

            Publishers.ForEach(publisher =>
            {
                totalWork += publisher.WorkSize;
                switch (publisher.Item.PublishState)
                {
                    case State.InProgress:
                        completedWork += publisher.WorkSize * (publisher.Item.PublishProgress.Percent ?? 0);
                        break;
                    case State.Completed:
                    case State.Failed:
                        completedWork += publisher.WorkSize;
                        break;
                }
            });

            return new Progress(totalWork > 0 ? (float)(completedWork / totalWork) : 0);
        }
    }

    public TimeSpan? EstimatedRemaining
    {
        get
        {
            // Returns null until some item has reported a speed. Remaining megapixels divided by
            // megapixels per second gives seconds, so 6 units left at speed 3 gives 2 s. Completed
            // and Failed items add nothing.
            if (WorkSpeed is not { } speed || speed <= 0)
                return null;
            double remainingWork = 0;
            Publishers.ForEach(publisher =>
            {
                switch (publisher.Item.PublishState)
                {
                    case State.Queued:
                        remainingWork += publisher.WorkSize;
                        break;
                    case State.InProgress:
                        var progress = publisher.Item.PublishProgress.Percent ?? 0;
                        remainingWork += publisher.WorkSize * (1.0 - progress);
                        break;
                }
            });
            if (remainingWork <= 0) return null;
            return TimeSpan.FromSeconds(remainingWork / speed);
        }
    }

    // Events

    public event EventHandler? Started;
    public event EventHandler? Stopped;
    public event EventHandler<Progress>? Progressed;
    public event EventHandler? Completed;
    public event EventHandler? Aborted;
    public event EventHandler<string>? Failed;

    public event EventHandler<IPublishable>? ItemStarted;
    public event EventHandler<Tuple<IPublishable, Progress>>? ItemProgressed;
    public event EventHandler<Tuple<IPublishable, Uri>>? ItemCompleted;
    public event EventHandler<Tuple<IPublishable, string>>? ItemFailed;

    // -

    private Task Work { get; set; }

    private IList<IItemPublisher> Publishers { get; set; }
    private IConfiguration Configuration { get; set; } = null!;
    private string LastError { get; set; } = "";

    private double? WorkSpeed { get; set; }

    // Public API

    public Publisher()
    {
        Items = [];
        State = State.Idle;
        Publishers = [];
    }

    // Utility

    public async Task Publish(ILicense license, IUser user, IConfiguration configuration, IContext computeContext, IList<IPublishable> items, Func<IReadOnlySet<string>, Task<bool>>? overwriteConfirmation = null)
    {
        // These publishers exist only to compute output paths. The ones that actually run are
        // created again further down.
        var allOutputs = items
            .Select(item => item.CreatePublisher())
            .Select(publisher => publisher.OutputPath(license, configuration).LocalPath)
            .ToList();

        var allSources = items.OfType<IClip>().Select(clip => clip.DiskPath).OfType<string>().ToList();

        // Paths are compared case-insensitively. The exception is thrown before any state changes
        // or events.
        var overwrites = allOutputs.Intersect(allSources, StringComparer.OrdinalIgnoreCase).ToList();
        if (overwrites.Any())
            throw new PublishSourceOverwriteException(overwrites);

        // Check for file conflicts with existing files on disk
        if (overwriteConfirmation != null)
        {
            // The callback is consulted only when one is given and some output already exists. A
            // false answer returns without touching state or raising events.
            var existingFiles = allOutputs.Where(System.IO.File.Exists).ToList();
            if (existingFiles.Any() &&
                !await overwriteConfirmation(new HashSet<string>(existingFiles, StringComparer.OrdinalIgnoreCase)))
                return;
        }

        // Prepare state
        Items = items.ToList().AsReadOnly();
        WorkSpeed = null;
        Configuration = configuration.Clone();
        // Every item is marked Queued first, so progress and time estimates count each item's work
        // from the start.
        items.ForEach(item=>item.PublishState = State.Queued);
        Publishers = items.Select(item => item.CreatePublisher()).ToList();

        // Subscribe to notify publishers progress and failure
        Publishers.ForEach(publisher =>
        {
            publisher.Started += (_, _) => ItemStarted?.Invoke(this, publisher.Item);
            publisher.Progressed += (_, e) => OnPublisherProgressed(publisher, e);
            publisher.Completed += (_, e) => ItemCompleted?.Invoke(this, Tuple.Create(publisher.Item, e));
            publisher.Failed += (_, e) => OnPublisherFailed(publisher, e.Item2);
        });

        // Launch new publish process
        State = State.InProgress;
        Started?.Invoke(this, EventArgs.Empty);
        // Publish returns once this task is started, not when it finishes, and Work is never
        // awaited here. Publishers run one at a time on a thread-pool thread, so events raised
        // inside reach handlers on that thread.
        Work = Task.Run(() =>
        {
            try
            {
                foreach (var publisher in Publishers)
                    publisher.Publish(license, user, Configuration, computeContext);

                State = State.Idle;
                // Completed is raised only if every item completed. An aborted or failed item
                // leads to Failed with the most recent item error.
                if (Items.All(item => item.PublishState == State.Completed))
                    Completed?.Invoke(this, EventArgs.Empty);
                else
                    Failed?.Invoke(this, string.IsNullOrEmpty(LastError) ? "Unknown publish error" : LastError);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Failed?.Invoke(this, string.IsNullOrEmpty(LastError) ? "Unknown publish error" : LastError);
            }
            finally
            {
                // Runs on success and on exception alike, so State and IsAborting are always reset
                // before Stopped.
                IsAborting = false;
                State = State.Idle;
                Stopped?.Invoke(this, EventArgs.Empty);
            }
        });
    }

    // Allows gracefully cancel an ongoing publish process
    public void Abort()
    {
        // Does nothing unless a publish is running. An item already past its last abort check
        // still finishes, and each later item fails as Aborted.
        if (State != State.InProgress) return;
        IsAborting = true;
        Publishers.ForEach(publisher => publisher.Abort());
        Aborted?.Invoke(this, EventArgs.Empty);
    }

    // Event handler

    private void OnPublisherProgressed(IItemPublisher publisher, Progress progress)
    {
        // Only the most recently reported speed is kept, and it drives EstimatedRemaining.
        if (progress.Speed.HasValue)
            WorkSpeed = progress.Speed.Value;
        ItemProgressed?.Invoke(this, Tuple.Create(publisher.Item, progress));
        Progressed?.Invoke(this, Progress);
    }

    private void OnPublisherFailed(IItemPublisher publisher, string error)
    {
        // Each failure overwrites LastError, so the batch's Failed message is the last item's
        // error.
        LastError = error;
        ItemFailed?.Invoke(this, Tuple.Create(publisher.Item, error));
    }
}
