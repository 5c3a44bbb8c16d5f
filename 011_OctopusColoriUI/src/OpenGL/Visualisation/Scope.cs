/*
 * Base for GPU scopes that turn the frame shown by a playback source into an output image. The
 * constructor compiles the compute program on a background task and subscribes to the monitor. As
 * the monitor swaps sources, the Opened and Closed handlers move to the new source, and an opened
 * image playback feeds its frame updates into the abstract Process. Frames are processed only
 * while the scope is enabled and the program task has finished, so frames that arrive earlier are
 * dropped rather than queued. Enabling the scope processes the current frame at once.
 */
using OpenTK.Mathematics;
using System.Reflection;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.UI.OpenGL.Visualisation;

public abstract class Scope : IScope
{
    private bool enabled;
    private readonly IMonitor sourceMonitor;

    public string Label { get; private set; }
    public Format Format { get; private set; }
    public Vector2i Dimensions { get; private set; }
    public IImage2D? Output { get; protected set; }
    public string[]? RangeLabels { get; protected set; }
    
    public bool Enabled { 
        get => enabled;
        set
        {
            // Comparing first means OnEnabledChanged fires only on a real change; setting the same
            // value again does nothing.
            if (enabled != value)
            {
                enabled = value;
                OnEnabledChanged();
            }
        }
    }
    
    public virtual event EventHandler? RangeLabelsUpdated;
    public virtual event EventHandler<IQueue>? Updated;

    protected IContext? ComputeContext { get; set; }
    protected IProgram? Program { get; set; }
    
    private Task CreateProgramTask { get; set; }
    private IImagePlayback? Source { get; set; }
    public abstract bool LockedAspectRatio { get; }

    public Scope(string label,
        IMonitor monitor,
        IContext computeContext,
        string computeResource,
        Kernel[] kernels,
        Format format,in Vector2i dimensions)
    {
        Label = label;
        Format = format;
        Dimensions = dimensions;
        ComputeContext = computeContext;

        // Program is assigned on a thread-pool thread. The frame handlers call Process only after
        // CreateProgramTask.IsCompleted, and Dispose waits for the task before disposing the
        // program.
        CreateProgramTask = Task.Run(
            () =>
            {
                Program = computeContext.CreateProgram(
                    Assembly.GetExecutingAssembly(),
                    computeResource,
                    kernels.Select(k => k.ToString()).ToArray(),
                    null,
                    "waveform");
            });
        sourceMonitor = monitor;
        monitor.SourceChanged += OnSourceChanged;
    }

    public virtual void Dispose()
    {
        sourceMonitor.SourceChanged -= OnSourceChanged;
        if (sourceMonitor.Source != null)
        {
            sourceMonitor.Source.Opened -= OnSourceOpened;
            sourceMonitor.Source.Closed -= OnSourceClosed;
        }
        if (Source != null)
        {
            Source.DisplayFrameUpdated -= OnSourceFrameUpdated;
            Source = null;
        }
        // Waiting first ensures the background task cannot assign Program after it has been
        // disposed and nulled below.
        CreateProgramTask.Wait();
        CreateProgramTask.Dispose();
    	if (Program != null)
        {
            Program.Dispose();
	        Program = null;
        }
    }

    private void OnSourceChanged(object? sender, Tuple<IImagePlayback?, IImagePlayback?> oldAndNewSource)
    {
        var (old, new_) = oldAndNewSource;
        if (old != null)
        {
            old.Opened -= OnSourceOpened;
            old.Closed -= OnSourceClosed;
        }

        if (new_ != null)
        {
            new_.Opened += OnSourceOpened;
            new_.Closed += OnSourceClosed;
        }
    }

    protected virtual void OnSourceOpened(IPlayback playback, EventArgs e)
    {
        if (playback is IImagePlayback ip)
        {
            ip.DisplayFrameUpdated += OnSourceFrameUpdated;
            Source = ip;
        }
    }

    protected void OnConfigurationChanged()
    {
        // Re-runs Process on the source's current frame when the scope is enabled, the program is
        // ready and a source is open; otherwise nothing happens until the next frame update.
        if (Enabled && CreateProgramTask.IsCompleted && Source != null)
        {
            Process(Source!.DisplayFrame);
        }
    }

    private void OnSourceFrameUpdated(IPlayback playback, EventArgs e)
    {
        if (!Enabled || !CreateProgramTask.IsCompleted)
        {
            return;
        }

        if (playback is IImagePlayback ip)
        {
            Process(ip.DisplayFrame);
        }
    }

    private void OnSourceClosed(IPlayback playback, EventArgs e)
    {
        // Only image playbacks were subscribed in OnSourceOpened, so other playback types are
        // ignored here as well.
        if (playback is IImagePlayback ip)
        {
            ip.DisplayFrameUpdated -= OnSourceFrameUpdated;
            Source = null;
        }
    }

    private void OnEnabledChanged()
    {
        if (Enabled)
        {
            OnConfigurationChanged();
        }
    }

    protected abstract void Process(IFrame frame);
}
