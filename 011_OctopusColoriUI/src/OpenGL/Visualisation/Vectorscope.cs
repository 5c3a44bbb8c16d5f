using System;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI.OpenGL.Visualisation;

/// <summary>
/// Displays a vectorscope.
/// </summary>
public sealed partial class Vectorscope : Scope {

	/// <inheritdoc />
	public override event EventHandler? RangeLabelsUpdated;

	/// <inheritdoc />
	public override event EventHandler<IQueue>? Updated;

	/// <inheritdoc />
	public override bool LockedAspectRatio => true;

	/// <summary>
	/// The kernels used by the vectorscope.
	/// </summary>
	private static Kernel[] Kernels => new[] {
		Kernel.VectorscopeResetRgb,
		Kernel.VectorscopeAccumulateRgb,
		Kernel.VectorscopeFormatRgbx,
	};

	/// <summary>
	/// The file name of the OpenCL file.
	/// </summary>
	private static string ComputeResource => "Vectorscope";

	/// <inheritdoc />
	public override void Dispose()
	{
		// The base is disposed first, before the output and histogram buffers it may still
		// reference are released.
		base.Dispose();
		Output.Dispose();
		Histogram.Dispose();
	}

	/// <inheritdoc />
	protected override void OnSourceOpened(IPlayback playback, EventArgs e)
	{
		base.OnSourceOpened(playback, e);

		// Hide the labels to avoid displaying garbage data from the previously opened source.
		RangeLabels = null;
		RangeLabelsUpdated?.Invoke(this, EventArgs.Empty);
	}

	/// <inheritdoc />
	protected override void Process(IFrame? frame)
	{
		// Clear stuff.
		if (frame is null)
		{
			ComputeContext.DefaultQueue.Memset(Output, new Vector4(0, 0, 0, 0));
			return;
		}

		// Reset the histogram.
		var name = Kernel.VectorscopeResetRgb.ToString();
		uint index = 0;
		// Argument indices must match the kernel's parameter order, so the counter restarts at
		// zero for each kernel.
		Program.SetArgument(name, index++, Dimensions);
		Program.SetArgument(name, index++, Histogram);
		Program.Run2D(ComputeContext.DefaultQueue, name, Dimensions);

		// Normalise the luma range.
		int maskBits = (1 << frame.PixelFormat.ContainerBitDepth()) - 1;
		var range = frame.PixelFormat.LumaMinMax(frame.Metadata.GammaSpace);
		// Dividing by the container's full-scale value gives bounds as fractions of it, e.g.
		// 64..940 in a 10-bit container become about 0.063..0.919.
		var bounds = range.ToVector2() / maskBits;

		// Accumulate histogram.
		name = Kernel.VectorscopeAccumulateRgb.ToString();
		index = 0;
		Program.SetArgument(name, index++, frame.Dimensions);
		Program.SetArgument(name, index++, bounds);
		Program.SetArgument(name, index++, (int)frame.Metadata.Orientation);
		Program.SetArgument(name, index++, (IBuffer)frame.Buffers[0]);
		Program.SetArgument(name, index++, Dimensions);
		Program.SetArgument(name, index++, Histogram);
		// This runs over the frame's own dimensions rather than the scope's, so each source pixel
		// is accumulated once.
		Program.Run2D(ComputeContext.DefaultQueue, name, frame.Dimensions);

		// Apply scale.
		int scale = Math.Max(10, frame.Dimensions.Area() / 40000);
		name = Kernel.VectorscopeFormatRgbx.ToString();
		index = 0;
		Program.SetArgument(name, index++, Histogram);
		Program.SetArgument(name, index++, scale);
		Program.SetArgument(name, index++, (IBuffer)Output);
		Program.SetArgument(name, index++, Dimensions);
		Program.Run2D(ComputeContext.DefaultQueue, name, Dimensions);
		// Subscribers get the queue so that they can order their own work after the queued
		// kernels.
		Updated?.Invoke(this, ComputeContext.DefaultQueue);
	}
}
