using System.Runtime.InteropServices;
using OpenTK.Mathematics;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Correction;
using Octopus.Colori.GPU.Compute;
using ColorCorrection = Octopus.Colori.Correction.Correction;
using OpenCLContext = Octopus.Colori.GPU.OpenCL.Compute.Context;

namespace Octopus.Colori.Tests.Correction;

/// <summary>
/// The PoCL compute context handed in as App does, the Correction the License part makes on it, and
/// frames filled from and read back to host memory.
/// </summary>
public sealed class CorrectionFixture : IDisposable
{
	public IContext Context { get; }
	public TestApplication Application { get; } = new();
	public ColorCorrection Correction { get; }
	public IQueue Queue { get; }

	public CorrectionFixture()
	{
		Context = OpenCLContext.CreateContext(null) ?? throw new InvalidOperationException("No OpenCL device");
		Application.CreateComputeContext(Context);
		Correction = new ColorCorrection(Application, Context);
		Queue = Context.CreateQueue("tests");
	}

	public Frame NewFrame(PixelFormat format, Vector2i size, GammaSpace gamma = GammaSpace.Rec709) =>
		new(new FrameMetadata(gamma, gamma.ColorSpaceForGamma()), format, size, Context, MemoryDeviceAccess.ReadWrite, MemoryHostAccess.ReadWrite);

	/// <summary>
	/// An opaque RGBA8 or RGBA16 frame with colour(x, y) at each pixel.
	/// </summary>
	public Frame Picture(PixelFormat format, Vector2i size, GammaSpace gamma, Func<int, int, Vector3> colour)
	{
		var frame = NewFrame(format, size, gamma);
		var values = new float[size.X * size.Y * 4];
		for (var y = 0; y < size.Y; y++)
			for (var x = 0; x < size.X; x++)
			{
				var c = colour(x, y);
				var i = (y * size.X + x) * 4;
				(values[i], values[i + 1], values[i + 2], values[i + 3]) = (c.X, c.Y, c.Z, 1);
			}
		var bytes = format == PixelFormat.RGBA8
			? values.Select(v => (byte)MathF.Round(v * 255)).ToArray()
			: MemoryMarshal.AsBytes(values.Select(v => (ushort)MathF.Round(v * 65535)).ToArray().AsSpan()).ToArray();
		Queue.ModifyImage(frame.Buffers[0], Vector2i.Zero, size, bytes);
		return frame;
	}

	/// <summary>
	/// The RGBA pixels of a one-plane RGB frame as floats, row by row.
	/// </summary>
	public float[] Read(Frame frame)
	{
		Queue.WaitForComplete();
		var image = frame.Buffers[0];
		var n = image.Dimensions.X * image.Dimensions.Y * 4;
		return frame.PixelFormat switch
		{
			PixelFormat.RGBA8 => Read<byte>(image, n).Select(v => v / 255f).ToArray(),
			PixelFormat.RGBA16 => Read<ushort>(image, n).Select(v => v / 65535f).ToArray(),
			_ => Read<float>(image, n)
		};
	}

	private unsafe T[] Read<T>(IImage2D image, int n) where T : unmanaged
	{
		var data = new T[n];
		fixed (T* p = data)
			Queue.ReadImage(image, (nint)p);
		return data;
	}

	/// <summary>
	/// Applies the state as playback or publish does, into a new frame of the output format.
	/// </summary>
	public Frame Apply(IState state, Frame input, PixelFormat format = PixelFormat.RGBA16, Intent intent = Intent.Playback)
	{
		var output = NewFrame(format, input.Dimensions, input.Metadata.GammaSpace);
		Assert.Equal(Error.None, Correction.Apply(null, state, input, output, Queue, intent));
		return output;
	}

	/// <summary>
	/// Largest difference between the RGB channels of two pixel lists.
	/// </summary>
	public static float MaxRgbDifference(float[] a, float[] b) =>
		Enumerable.Range(0, a.Length).Where(i => i % 4 != 3).Max(i => MathF.Abs(a[i] - b[i]));

	public void Dispose()
	{
		Correction.Dispose();
		Queue.Dispose();
		Context.Dispose();
	}
}
