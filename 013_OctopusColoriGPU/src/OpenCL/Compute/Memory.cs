using OpenTK.Mathematics;
using Silk.NET.OpenCL;

namespace Octopus.Colori.GPU.OpenCL.Compute;

/// <summary>
/// How a format is stored: the CL order and type, the channels the host sees and the channels the
/// device holds (RG formats are held as RGBA, sRGB formats as UNORM).
/// </summary>
internal readonly record struct Layout(ChannelOrder Order, ChannelType Type, int Channels, int DeviceChannels, int ChannelBytes)
{
	public int PixelBytes => Channels * ChannelBytes;
	public int DevicePixelBytes => DeviceChannels * ChannelBytes;
	public bool Emulated => Channels != DeviceChannels;

	public static Layout Of(Format format) => format switch
	{
		Format.RGBA8_UNorm or Format.RGBA8_UNorm_sRGB => new(ChannelOrder.Rgba, ChannelType.UnormInt8, 4, 4, 1),
		Format.BGRA8_UNorm_sRGB => new(ChannelOrder.Bgra, ChannelType.UnormInt8, 4, 4, 1),
		Format.RGBA16_UNorm => new(ChannelOrder.Rgba, ChannelType.UnormInt16, 4, 4, 2),
		Format.Rgba16f => new(ChannelOrder.Rgba, ChannelType.HalfFloat, 4, 4, 2),
		Format.Rgba32f or Format.CompressedRgbaBptcUnsignedFloat => new(ChannelOrder.Rgba, ChannelType.Float, 4, 4, 4),
		Format.R8Unorm => new(ChannelOrder.R, ChannelType.UnormInt8, 1, 1, 1),
		Format.RG8Unorm => new(ChannelOrder.Rgba, ChannelType.UnormInt8, 2, 4, 1),
		Format.R16Unorm => new(ChannelOrder.R, ChannelType.UnormInt16, 1, 1, 2),
		Format.RG16Unorm => new(ChannelOrder.Rgba, ChannelType.UnormInt16, 2, 4, 2),
		_ => throw new NotSupportedException($"Format {format}")
	};

	/// <summary>
	/// Copies rows of pixels between layouts of different pixel sizes, keeping the leading bytes.
	/// </summary>
	public static unsafe void Repack(byte* src, nint srcPitch, int srcPixel, byte* dst, nint dstPitch, int dstPixel, int width, int rows)
	{
		var n = Math.Min(srcPixel, dstPixel);
		for (var y = 0; y < rows; y++)
		{
			var s = src + y * srcPitch;
			var d = dst + y * dstPitch;
			for (var x = 0; x < width; x++, s += srcPixel, d += dstPixel)
			{
				if (n == 2)
					*(ushort*)d = *(ushort*)s;
				else if (n == 4)
					*(uint*)d = *(uint*)s;
				else
					System.Buffer.MemoryCopy(s, d, n, n);
			}
		}
	}
}

internal class Buffer(nint handle) : GPU.Compute.IBuffer
{
	private nint handle = handle;
	public nint Handle => handle;

	public void Dispose()
	{
		var h = Interlocked.Exchange(ref handle, 0);
		if (h != 0)
			Native.Cl.ReleaseMemObject(h);
	}
}

internal abstract class Image(nint handle, Format format) : Buffer(handle), GPU.Compute.IImage
{
	public Format Format { get; } = format;
	public Layout Layout { get; } = Layout.Of(format);
}

internal sealed class Image2D(nint handle, Format format, Vector2i dimensions) : Image(handle, format), GPU.Compute.IImage2D
{
	public Vector2i Dimensions { get; } = dimensions;
}

internal sealed class Image3D(nint handle, Format format, Vector3i dimensions) : Image(handle, format), GPU.Compute.IImage3D
{
	public Vector3i Dimensions { get; } = dimensions;
}
