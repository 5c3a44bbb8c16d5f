using OpenTK.Mathematics;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Correction;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.UI;
using OpenCLContext = Octopus.Colori.GPU.OpenCL.Compute.Context;

namespace Octopus.Colori.Tests.Program;

/// <summary>
/// The monitor's Compositor on the PoCL context: a frame of known bytes blitted into an RGBA8
/// target as the Monitor draws it, read back.
/// </summary>
public class BlitTests
{
	/// <summary>
	/// A 16x8 frame at the zoom's origin and scale in a 48x32 target on a background of (0.1, 0.2, 0.3):
	/// RGBA8 with a colour per pixel (linear sampling, so at 1:1), NV12 with a grey per pixel at 2x.
	/// The frame's stored row 0 lands on the rectangle's first row.
	/// </summary>
	[Theory]
	[InlineData(PixelFormat.RGBA8, 1f)]
	[InlineData(PixelFormat.NV12, 2f)]
	public unsafe void FrameIsDrawnInItsRectangleOnTheBackground(PixelFormat format, float percent)
	{
		using var context = OpenCLContext.CreateContext(null) ?? throw new InvalidOperationException("No OpenCL device");
		var (size, targetSize, origin) = (new Vector2i(16, 8), new Vector2i(48, 32), new Vector2i(5, 3));
		var frame = new Frame(new FrameMetadata(GammaSpace.Rec709, ColorSpace.Rec709), format, size, context, MemoryDeviceAccess.ReadOnly, MemoryHostAccess.Write);
		Func<int, int, byte[]> expected;
		if (format == PixelFormat.RGBA8)
		{
			expected = (x, y) => [(byte)(x * 16), (byte)(y * 32), (byte)(255 - x * 8), 255];
			context.DefaultQueue.ModifyImage(frame.Buffers[0], Vector2i.Zero, size, Pixels(size, (x, y) => expected(x, y)));
		}
		else
		{
			// Video-range luma, neutral chroma: grey (Y - 16) / 219.
			byte Luma(int x, int y) => (byte)(16 + x * 12 + y * 3);
			expected = (x, y) => [.. Enumerable.Repeat((byte)MathF.Round((Luma(x, y) - 16) / 219f * 255), 3), 255];
			context.DefaultQueue.ModifyImage(frame.Buffers[0], Vector2i.Zero, size, Pixels(size, (x, y) => [Luma(x, y)]));
			context.DefaultQueue.ModifyImage(frame.Buffers[1], Vector2i.Zero, size / 2, Pixels(size / 2, (_, _) => [128, 128]));
		}
		var target = context.CreateImage(ref targetSize, Format.RGBA8_UNorm);
		var zoom = new ZoomState();
		zoom.Change(origin.ToVector2(), percent);

		// Compositor is internal to the program: made and called by reflection.
		var type = typeof(App).Assembly.GetType("Octopus.Colori.UI.OpenGL.Compositor.Compositor")!;
		using (var compositor = (IDisposable)Activator.CreateInstance(type, null, context, new Vector3(0.1f, 0.2f, 0.3f))!)
			Assert.Equal(Error.None, type.GetMethod("Blit")!.Invoke(compositor, [frame, target, zoom]));
		var pixels = new byte[targetSize.X * targetSize.Y * 4];
		fixed (byte* p = pixels)
			context.DefaultQueue.ReadImage(target, (nint)p);

		for (var y = 0; y < targetSize.Y; y++)
			for (var x = 0; x < targetSize.X; x++)
			{
				var (fx, fy) = ((x - origin.X) / percent, (y - origin.Y) / percent);
				var want = fx >= 0 && fy >= 0 && fx < size.X && fy < size.Y ? expected((int)fx, (int)fy) : [26, 51, 77, 255];
				var got = pixels.AsSpan((y * targetSize.X + x) * 4, 4).ToArray();
				Assert.True(want.Zip(got).All(c => Math.Abs(c.First - c.Second) <= 1), $"({x}, {y}): [{string.Join(", ", got)}], not [{string.Join(", ", want)}]");
			}
	}

	static byte[] Pixels(Vector2i size, Func<int, int, byte[]> pixel) =>
		Enumerable.Range(0, size.Y).SelectMany(y => Enumerable.Range(0, size.X).SelectMany(x => pixel(x, y))).ToArray();
}
