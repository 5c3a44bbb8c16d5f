using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI.OpenGL.Visualisation;

/// <summary>
/// A scope drawn from the monitor's displayed frame into an RGBA8 image of fixed dimensions.
/// </summary>
public interface IScope
{
    string Label { get; }
    Format Format { get; }
    Vector2i Dimensions { get; }
    IImage2D? Output { get; }

    /// <summary>
    /// The top and bottom labels of the value axis, or null when there are none.
    /// </summary>
    string[]? RangeLabels { get; }

    /// <summary>
    /// Frames are processed only while enabled.
    /// </summary>
    bool Enabled { get; set; }
    bool LockedAspectRatio { get; }

    event EventHandler? RangeLabelsUpdated;

    /// <summary>
    /// Raised with the queue the output was computed on, once the work is queued.
    /// </summary>
    event EventHandler<IQueue>? Updated;
}

public enum WaveformMode
{
    Waveform,
    Parade,
}
