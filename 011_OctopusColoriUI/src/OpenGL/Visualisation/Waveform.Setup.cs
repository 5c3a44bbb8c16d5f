using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI.OpenGL.Visualisation;

public sealed partial class Waveform {

	private WaveformMode mode;

	/// <summary>
	/// One histogram of Dimensions.X columns by Dimensions.Y levels per channel (R, G, B).
	/// </summary>
	private List<IBuffer> Histograms { get; } = new();

	public Waveform(IMonitor monitor, IContext computeContext)
		: base("Waveform", monitor, computeContext, ComputeResource, Kernels, Format.RGBA8_UNorm, new Vector2i(720, 256))
	{
		var dimensions = Dimensions;
		for (int ch = 0; ch < 3; ch++)
			Histograms.Add(computeContext.CreateBuffer((ulong)(dimensions.X * dimensions.Y * sizeof(uint))));
		Output = computeContext.CreateImage(ref dimensions, Format);
		computeContext.DefaultQueue.Memset(Output, new Vector4(0, 0, 0, 0));
	}
}
