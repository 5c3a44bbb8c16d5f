using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI.OpenGL.Visualisation;

public sealed partial class Vectorscope {

	/// <summary>
	/// Counts of Cb (across) and Cr (up) over the Dimensions square.
	/// </summary>
	private IBuffer Histogram { get; }

	public Vectorscope(IMonitor monitor, IContext computeContext)
		: base("Vectorscope", monitor, computeContext, ComputeResource, Kernels, Format.RGBA8_UNorm, new Vector2i(256, 256))
	{
		var dimensions = Dimensions;
		Histogram = computeContext.CreateBuffer((ulong)(dimensions.X * dimensions.Y * sizeof(uint)));
		Output = computeContext.CreateImage(ref dimensions, Format);
		computeContext.DefaultQueue.Memset(Output, new Vector4(0, 0, 0, 0));
	}
}
