using System;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI.OpenGL.Visualisation;

/// <summary>
/// Displays a waveform.
/// </summary>
public sealed partial class Waveform : Scope {

	/// <inheritdoc />
	public override event EventHandler? RangeLabelsUpdated;

	/// <inheritdoc />
	public override event EventHandler<IQueue>? Updated;

	/// <summary>
	/// Gets or sets the display mode of the waveform.
	/// </summary>
	public WaveformMode Mode
	{
		get => mode;
		set
		{
			if (mode != value)
			{
				mode = value;
				OnModeChanged();
			}
		}
	}

	/// <inheritdoc />
	public override bool LockedAspectRatio => false;

	/// <summary>
	/// The kernels used by the waveform.
	/// </summary>
	private static Kernel[] Kernels => new[] {
		Kernel.WaveformResetRgb,
		Kernel.WaveformAccumulateRgb,
		Kernel.WaveformFormatRgbx,
		Kernel.WaveformChannelFormatRgbx,
	};

	/// <summary>
	/// The file name of the OpenCL file.
	/// </summary>
	private static string ComputeResource => "Waveform";

	/// <inheritdoc />
	public override void Dispose()
	{
		base.Dispose();
		Output.Dispose();
		foreach (var buffer in Histograms)
			buffer.Dispose();

		Histograms.Clear();
	}

	/// <inheritdoc />
	protected override void OnSourceOpened(IPlayback playback, EventArgs e)
	{
		base.OnSourceOpened(playback, e);

		if (playback is IImagePlayback reader)
		{
			// Set range labels appropriate for the source.
			int bits = reader.DisplayFrameUncorrected.PixelFormat.DataPrecisionBits();
			// For example, 10 bits gives 1023 and 16 bits gives 65535.
			int deviceBits = (1 << bits) - 1;

			// Display thousands as K.
			string max = deviceBits > 10000 ? $"{deviceBits / 1000}K" : $"{deviceBits}";
			// The order is top label first, so the maximum comes before zero.
			RangeLabels = new[] { max, (0).ToString() };
			RangeLabelsUpdated?.Invoke(this, EventArgs.Empty);
		}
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
		var name = Kernel.WaveformResetRgb.ToString();
		uint index = 0;
		Program.SetArgument(name, index++, Dimensions);

		for (int ch = 0; ch < 3; ch++)
		{
			Program.SetArgument(name, index++, Histograms[ch]);
		}

		Program.Run2D(ComputeContext.DefaultQueue, name, Dimensions);

		// Normalise the luma range.
		int maskBits = (1 << frame.PixelFormat.ContainerBitDepth()) - 1;
		var range = frame.PixelFormat.LumaMinMax(frame.Metadata.GammaSpace);
		var bounds = range.ToVector2() / maskBits;

		// Accumulate histogram.
		name = Kernel.WaveformAccumulateRgb.ToString();
		index = 0;
		// The accumulate kernel is launched over half the frame in each axis, so the same half
		// size is passed as its dimensions.
		Program.SetArgument(name, index++, frame.Dimensions / 2);
		Program.SetArgument(name, index++, bounds);
		Program.SetArgument(name, index++, (int)frame.Metadata.Orientation);
		Program.SetArgument(name, index++, (IBuffer)frame.Buffers[0]);
		Program.SetArgument(name, index++, Dimensions);

		for (int ch = 0; ch < 3; ch++)
		{
			Program.SetArgument(name, index++, Histograms[ch]);
		}
		Program.Run2D(ComputeContext.DefaultQueue, name, frame.Dimensions / 2);

		// Apply scale.
		int scale = Math.Max(10, frame.Dimensions.Area() / 80000);

		switch (Mode)
		{
			case WaveformMode.Waveform:
				name = Kernel.WaveformFormatRgbx.ToString();
				index = 0;

				for (int ch = 0; ch < 3; ch++)
				{
					Program.SetArgument(name, index++, Histograms[ch]);
				}

				Program.SetArgument(name, index++, scale);
				Program.SetArgument(name, index++, (IBuffer)Output);
				Program.SetArgument(name, index++, Dimensions);
				Program.Run2D(ComputeContext.DefaultQueue, name, Dimensions);
				break;
			case WaveformMode.Parade:
				name = Kernel.WaveformChannelFormatRgbx.ToString();

				// Arguments that are the same for every channel are set once; only the histogram
				// and channel index change in the loop.
				Program.SetArgument(name, 1, scale);
				Program.SetArgument(name, 3, (IBuffer)Output);
				Program.SetArgument(name, 4, Dimensions);

				for (int ch = 0; ch < 3; ch++)
				{
					Program.SetArgument(name, 0, Histograms[ch]);
					Program.SetArgument(name, 2, ch);
					// Each channel is given a third of the output width, and the channel index
					// tells the kernel which third to write. Integer division drops any leftover
					// columns.
					Program.Run2D(ComputeContext.DefaultQueue, name, Dimensions / new Vector2i(3, 1));
				}
				break;
			default:
				// Any mode added to WaveformMode needs a case here, otherwise processing throws.
				throw new InvalidOperationException($"Unsupported waveform mode {Mode}.");
		}
		Updated?.Invoke(this, ComputeContext.DefaultQueue);
	}

	/// <summary>
	/// Triggered when <see cref="Mode"/> is assigned a different value than before to get a change in behaviour.
	/// </summary>
	private void OnModeChanged()
	{
		// Clear the output image.
		ComputeContext.DefaultQueue.Memset(Output, new Vector4(0, 0, 0, 0));
		// The output is cleared first, so a stale image drawn in the other mode is not shown until
		// the next frame is processed.
		OnConfigurationChanged();
	}
}
