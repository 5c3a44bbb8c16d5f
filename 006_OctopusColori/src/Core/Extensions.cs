/*
 * Extension methods that map the media enums to their properties. Containers map to an essence
 * kind, file extensions and names; codecs to a category, a description and a default container;
 * errors to friendly text and hardware-failure groups; and HEVC profiles to bit depth, chroma
 * format and ffmpeg id. Pixel formats map to GPU plane formats, plane sizes, bit depths and
 * luma/chroma code ranges. Each method is a standalone switch with no shared state, and unmatched
 * values either throw or return a default such as null, false, Unknown or Unset. For a frame,
 * ImagePlaneCount gives the number of planes, and for each index ImagePlaneGPUFormat and
 * ImagePlaneDimensions give that plane's texture format and size.
 */
using OpenTK.Mathematics;
using Octopus.Colori.Correction;
using Octopus.Colori.GPU;

namespace Octopus.Colori.Core;

public static class Extensions
{
	/// <summary>
	/// Returns half a second only for LPCM audio paired with a ProRes video codec in a MOV
	/// container; every other combination returns null, meaning no hint.
	/// </summary>
	public static TimeSpan? AudioChunkSizeHint(this Container container, Codec videoCodec, Codec audioCodec)
	{
		if (container == Container.Mov && audioCodec == Codec.LPCM && videoCodec.IsProRes())
			return TimeSpan.FromSeconds(0.5);

		return null;
	}

	/// <summary>
	/// DNG counts as an image sequence, and WAV is grouped as Video with the movie containers even
	/// though it holds only audio. Unset and any other unlisted container throw.
	/// </summary>
	public static Essence Essence(this Container container)
	{
		switch (container)
		{
			case Container.Dng:
				// The full qualification is needed because inside this class the bare name Essence
				// refers to this extension method, not to the enum.
				return Colori.Core.Essence.Sequence;

			case Container.Mov:
			case Container.Mp4:
			case Container.M4v:
			case Container.Mxf:
			case Container.Wav:
				return Colori.Core.Essence.Video;

			case Container.Png:
			case Container.Jpeg:
			case Container.Bmp:
			case Container.Gif:
			case Container.Tiff:
			case Container.Heif:
			case Container.WebP:
				return Colori.Core.Essence.Still;
		}

		throw new Exception($"Unknown container format: {container}");
	}
	
	/// <summary>
	/// Collects every key in Containers.Extensions whose value is this container, so one container
	/// can yield several extensions, in the table's enumeration order. A container with no entry
	/// yields an empty list rather than an exception.
	/// </summary>
	public static IList<string> Extension(this Container container, bool includeDot = true)
	{
		var extensions = new List<string>();

		foreach (var ext in Containers.Extensions)
		{
			if (ext.Value == container)
				extensions.Add(includeDot ? $".{ext.Key}" : $"{ext.Key}");
		}
		
		return extensions;
	}

	/// <summary>
	/// Returns a long or short display name, and Unset or any unlisted value throws.
	/// </summary>
	public static string ContainerDescription(this Container container, bool shortDescription = false)
	{
		switch (container)
		{
			case Container.Dng: return shortDescription ? "DNG" : "Digital Negative";
			case Container.Png: return shortDescription ? "PNG" : "Portable Network Graphics";
			case Container.Jpeg: return shortDescription ? "JPEG" : "JPEG image";
			case Container.Bmp: return shortDescription ? "BMP" : "Bitmap image";
			case Container.Gif: return shortDescription ? "GIF" : "Graphics Interchange Format";
			case Container.Tiff: return shortDescription ? "TIFF" : "Tag Image File Format";
			case Container.Heif: return shortDescription ? "HEIF" : "High Efficiency Image File Format";
			case Container.WebP: return shortDescription ? "WEBP" : "WebP Image Format";
			case Container.Mov: return shortDescription ? "MOV" : "QuickTime Movie";
			case Container.Mp4:
			// Mp4 and M4v share the long name, so the nested conditional picks the short one by
			// testing which case fell through: M4v gives M4V, and Mp4 gives MP4.
			case Container.M4v: return shortDescription ? container == Container.M4v ? "M4V" : "MP4" : "MPEG-4 Part 14";
			case Container.Mxf: return shortDescription ? "MXF" : "Material Exchange Format";
			case Container.Wav: return shortDescription ? "WAV" : "Waveform Audio";
		}

		throw new ArgumentOutOfRangeException($"Unknown container: {container}");
	}

	/// <summary>
	/// The category tests use explicit lists, so an unlisted codec returns false instead of
	/// throwing and belongs to no category until a case is added.
	/// </summary>
	public static bool IsImage(this Codec codec)
	{
		switch (codec)
		{ 
			case Codec.Dng:
			case Codec.Png:
			case Codec.Jpeg:
			case Codec.Bmp:
			case Codec.Gif:
			case Codec.Tiff:
			case Codec.Heic:
			case Codec.WebP:
				return true;
		}

		return false;
	}
	
	/// <summary>
	/// ProRes RAW and RAW HQ count as video here alongside the other ProRes variants.
	/// </summary>
	public static bool IsVideo(this Codec codec)
	{
		switch (codec)
		{
			case Codec.H264:
			case Codec.H265:
			case Codec.ProRes422Proxy:
			case Codec.ProRes422LT:
			case Codec.ProRes422:
			case Codec.ProRes422HQ:
			case Codec.ProRes4444:
			case Codec.ProRes4444XQ:
			case Codec.ProResRAW:
			case Codec.ProResRAWHQ:
				return true;
		}

		return false;
	}

	/// <summary>
	/// Only AAC and LPCM are audio.
	/// </summary>
	public static bool IsAudio(this Codec codec)
	{
		switch (codec)
		{
			case Codec.AAC:
			case Codec.LPCM:
				return true;
		}

		return false;
	}

	/// <summary>
	/// Unlike the switch-based tests, membership comes from the Codecs.ProRes collection, which is
	/// kept apart from the ProRes cases listed in IsVideo and DefaultContainer.
	/// </summary>
	public static bool IsProRes(this Codec codec)
	{
		return Codecs.ProRes.Contains(codec);
	}
	
	/// <summary>
	/// Heic is labelled HEVC, and any unlisted codec yields Unknown rather than throwing.
	/// </summary>
	public static string CodecDescription(this Codec codec)
	{
		switch (codec)
		{
			case Codec.Dng: return "CinemaDNG";
			case Codec.Png: return "PNG";
			case Codec.Jpeg: return "JPEG";
			case Codec.Bmp: return "BMP";
			case Codec.Gif: return "GIF";
			case Codec.Tiff: return "TIFF";
			case Codec.Heic: return "HEVC";
			case Codec.WebP: return "WebP";
			case Codec.H264: return "H.264";
			case Codec.H265: return "H.265";
			case Codec.ProRes422Proxy: return "Apple ProRes 422 Proxy";
			case Codec.ProRes422LT: return "Apple ProRes 422 LT";
			case Codec.ProRes422: return "Apple ProRes 422";
			case Codec.ProRes422HQ: return "Apple ProRes 422 HQ";
			case Codec.ProRes4444: return "Apple ProRes 4444";
			case Codec.ProRes4444XQ: return "Apple ProRes 4444 XQ";
			case Codec.ProResRAW: return "Apple ProRes RAW";
			case Codec.ProResRAWHQ: return "Apple ProRes RAW HQ";
			case Codec.AAC: return "AAC";
			case Codec.LPCM: return "LPCM";
			default: return "Unknown";
		}
	}

	/// <summary>
	/// Audio codecs fall back to MP4 along with H.264 and H.265. ProRes RAW, RAW HQ and any other
	/// unlisted codec return Container.Unset, which Essence and ContainerDescription throw on, so
	/// callers need to handle Unset.
	/// </summary>
	public static Container DefaultContainer(this Codec codec)
	{
		switch (codec)
		{
			case Codec.Dng: return Container.Dng;
			case Codec.Png: return Container.Png;
			case Codec.Jpeg: return Container.Jpeg;
			case Codec.Bmp: return Container.Bmp;
			case Codec.Gif: return Container.Gif;
			case Codec.Tiff: return Container.Tiff;
			case Codec.Heic: return Container.Heif;
			case Codec.WebP: return Container.WebP;
			case Codec.ProRes422Proxy:
			case Codec.ProRes422LT:
			case Codec.ProRes422:
			case Codec.ProRes422HQ:
			case Codec.ProRes4444:
			case Codec.ProRes4444XQ: return Container.Mov;
			case Codec.H264:
			case Codec.H265:
			case Codec.LPCM:
			case Codec.AAC: return Container.Mp4;
		}

		return Container.Unset;
	}

	/// <summary>
	/// Only the four service errors have user-facing text; every other code, None included, returns
	/// null, so callers need their own fallback message.
	/// </summary>
	public static string? ToFriendlyString(this Error error)
	{
		switch (error)
		{
			case Error.NoServerResponse: return "There was no response from the service.";
			case Error.ServiceUnavailable: return "The service is currently unavailable.";
			case Error.InternalServerError: return "There was an error at our end.";
			case Error.UnknownServerError: return "Unknown service error.";
		}

		return null;
	}
	
	public static bool IsError(this Error error)
	{
		return error != Error.None;
	}

	/// <summary>
	/// Returns true for the four hardware decoder failure codes and false for everything else.
	/// </summary>
	public static bool IsHardwareDecoderError(this Error error)
	{
		switch (error)
		{
			case Error.HardwareDecoderInitError:
			case Error.NoHardwareDecoder:
			case Error.HardwareDecodeFrameError:
			case Error.InvalidHardwareDecodeOperation:
				return true;
		}

		return false;
	}

	/// <summary>
	/// Returns true for exactly the four codes tested below and false for any other.
	/// </summary>
	public static bool IsHardwareEncoderError(this Error error)
	{
		if (error == Error.HardwareDecodeFrameError || error == Error.HardwareEncodeFrameError
		                                            || error == Error.HardwareEncodeCompletionError
		                                            || error == Error.InvalidHardwareEncodeOperation)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Covers Main, Main10 and Main42210, and throws for any other profile value.
	/// </summary>
	public static string Description(this HevcProfile profile)
	{
		switch (profile)
		{
			case HevcProfile.Main: return "8-bit 4:2:0";
			case HevcProfile.Main10: return "10-bit 4:2:0";
			case HevcProfile.Main42210: return "10-bit 4:2:2";
		}

		throw new Exception($"Unknown HEVC profile: {profile}");
	}

	/// <summary>
	/// Main10 and Main42210 are both 10-bit; they differ only in chroma subsampling.
	/// </summary>
	public static int BitDepth(this HevcProfile profile)
	{
		switch (profile)
		{
			case HevcProfile.Main: return 8;
			case HevcProfile.Main10:
			case HevcProfile.Main42210: return 10;
		}

		throw new Exception($"Unknown HEVC profile: {profile}");
	}

	/// <summary>
	/// Unlike the other profile helpers, this returns Unknown for an unlisted profile instead of
	/// throwing.
	/// </summary>
	public static ChromaFormat ChromaFormat(this HevcProfile profile)
	{
		switch (profile)
		{
			case HevcProfile.Main:
			case HevcProfile.Main10: return Colori.Core.ChromaFormat.YUV420;
			case HevcProfile.Main42210: return Colori.Core.ChromaFormat.YUV422;
		}

		return Colori.Core.ChromaFormat.Unknown;
	}
	
	/// <summary>
	/// For the <code>-profile</code> option of <code>ffmpeg</code>.
	/// </summary>
	public static string Id(this HevcProfile profile)
	{
		// Hevc.TryParseProfile matches input against these strings, so changing an id also changes
		// which text parses to that profile.
		switch (profile)
		{
			case HevcProfile.Main: return "main";
			case HevcProfile.Main10: return "main10";
			case HevcProfile.Main42210: return "main422-10";
		}

		throw new Exception($"Unknown HEVC profile: {profile}");
	}

	/// <summary>
	/// Unset is neither hardware nor software: IsHardware excludes it, and IsSoftware matches only
	/// None.
	/// </summary>
	public static bool IsHardware(this MediaAccelerator decoder)
		=> decoder != MediaAccelerator.None && decoder != MediaAccelerator.Unset;
	
	public static bool IsSoftware(this MediaAccelerator decoder)
		=> decoder == MediaAccelerator.None;

	/// <summary>
	/// Returns the texture format for one plane of a frame. Packed RGB formats return their format
	/// without looking at the plane index. Semi-planar formats use a single-channel luma texture at
	/// plane 0 and a two-channel interleaved chroma texture at plane 1, while fully planar YUV uses
	/// a single-channel texture for each of its three planes. For the multi-plane formats, any
	/// other index throws.
	/// </summary>
	public static Octopus.Colori.GPU.Format ImagePlaneGPUFormat(this PixelFormat pixelFormat, uint planeIndex)
	{
		switch (pixelFormat)
		{
			case PixelFormat.BGRA8: return Octopus.Colori.GPU.Format.BGRA8_UNorm_sRGB;
			case PixelFormat.RGBA8: return Octopus.Colori.GPU.Format.RGBA8_UNorm_sRGB;
			case PixelFormat.RGBA16: return Octopus.Colori.GPU.Format.RGBA16_UNorm;
			case PixelFormat.RGBA16F: return Octopus.Colori.GPU.Format.Rgba16f;
			case PixelFormat.RGBA32F: return Octopus.Colori.GPU.Format.Rgba32f;
			case PixelFormat.P010:
				switch (planeIndex)
				{
					// P010 keeps its 10-bit samples in 16-bit words, which is why it uses the
					// 16-bit Unorm formats; see DataBitDepth and DataPrecisionBits.
					case 0: return Octopus.Colori.GPU.Format.R16Unorm;
					case 1: return Octopus.Colori.GPU.Format.RG16Unorm;
					default: throw new Exception("Invalid plane index for format");
				}
			case PixelFormat.NV12:
				switch (planeIndex)
				{
					case 0: return Octopus.Colori.GPU.Format.R8Unorm;
					case 1: return Octopus.Colori.GPU.Format.RG8Unorm;
					default: throw new Exception("Invalid plane index for NV12 format");
				}
			case PixelFormat.P210:
			case PixelFormat.P416:
				switch (planeIndex)
				{
					case 0: return Octopus.Colori.GPU.Format.R16Unorm;
					case 1: return Octopus.Colori.GPU.Format.RG16Unorm;
					default: throw new Exception("Invalid plane index for P210 format");
				}
			case PixelFormat.YUV420P:
			case PixelFormat.YUV422P:
				switch (planeIndex)
				{
					case 0: 
					case 1: 
					case 2: return Octopus.Colori.GPU.Format.R8Unorm;
					default: throw new Exception("Invalid plane index for YUV format");
				}
			case PixelFormat.YUV420P10:
			case PixelFormat.YUV422P10:
			case PixelFormat.YUV444P12:
				switch (planeIndex)
				{
					case 0: 
					case 1: 
					case 2: return Octopus.Colori.GPU.Format.R16Unorm;
					default: throw new Exception("Invalid plane index for YUV format");
				}
			// Packed YUV is a single plane, so planeIndex is not checked; Y210 and V216 use a
			// two-channel texture and Y416 a four-channel one.
			case PixelFormat.Y210:
			case PixelFormat.V216:
				return Octopus.Colori.GPU.Format.RG16Unorm;
			case PixelFormat.Y416: return Octopus.Colori.GPU.Format.RGBA16_UNorm;
		}

		throw new Exception("Unhandled pixel format");
	}

	/// <summary>
	/// Returns the size in texels of one plane, derived from the image size and the chroma
	/// subsampling, and uses integer division so odd sizes round down. For example, a 1920x1080
	/// NV12 frame has a 1920x1080 luma plane and a 960x540 chroma plane, and YUV422P gives 960x1080
	/// for planes 1 and 2; a width of 1921 still halves to 960.
	/// </summary>
	public static Vector2i ImagePlaneDimensions(this PixelFormat pixelFormat, Vector2i imageDimensions, uint planeIndex)
	{
		switch (pixelFormat)
		{
			case PixelFormat.BGRA8:
			case PixelFormat.RGBA8:
			case PixelFormat.RGBA16:
			case PixelFormat.RGBA16F:
			case PixelFormat.RGBA32F:
				return imageDimensions;
			case PixelFormat.P010:
			case PixelFormat.NV12:
				switch (planeIndex)
				{
					case 0: return imageDimensions;
					case 1: return imageDimensions / 2;
					default: throw new Exception("Invalid plane index for YUV format");
				}
			case PixelFormat.YUV420P:
			case PixelFormat.YUV420P10:
				switch (planeIndex)
				{
					case 0: return imageDimensions;
					case 1:
					case 2: return imageDimensions / 2;
					default: throw new Exception("Invalid plane index for YUV format");
				}
			case PixelFormat.YUV422P:
			case PixelFormat.YUV422P10:
				switch (planeIndex)
				{
					case 0: return imageDimensions;
					case 1:
					case 2: return new Vector2i(imageDimensions.X / 2, imageDimensions.Y);
					default: throw new Exception("Invalid plane index for YUV format");
				}
			// Packed YUV and P416 (whose 4:4:4 chroma is not subsampled) return the full image
			// size for every index, with no range check.
			case PixelFormat.Y210:
			case PixelFormat.Y416:
			case PixelFormat.P416:
			case PixelFormat.V216:
				return imageDimensions;
			case PixelFormat.YUV444P12:
				return imageDimensions;
			case PixelFormat.P210:
				// P210 is 4:2:2 semi-planar, so its chroma plane is halved in width only.
				switch (planeIndex)
				{
					case 0:
						return imageDimensions;
					case 1:
						return new Vector2i(imageDimensions.X / 2, imageDimensions.Y);
					default:
						throw new Exception("Invalid plane index for P210 format");
				}
		}

		throw new Exception("Unhandled pixel format");
	}

	/// <summary>
	/// Returns the number of planes; iterating indices 0 to count-1 stays inside the ranges that
	/// ImagePlaneGPUFormat and ImagePlaneDimensions accept for the multi-plane formats.
	/// </summary>
	public static int ImagePlaneCount(this PixelFormat pixelFormat)
	{
		switch (pixelFormat)
		{
			case PixelFormat.BGRA8:
			case PixelFormat.RGBA8:
			case PixelFormat.RGBA16:
			case PixelFormat.RGBA16F:
			case PixelFormat.RGBA32F:
			case PixelFormat.Y210:
			case PixelFormat.Y416:
			case PixelFormat.V216:
				return 1;
			case PixelFormat.P010:
			case PixelFormat.NV12:
			case PixelFormat.P210:
			case PixelFormat.P416:
				return 2;
			case PixelFormat.YUV420P:
			case PixelFormat.YUV422P:
			case PixelFormat.YUV420P10:
			case PixelFormat.YUV422P10:
			case PixelFormat.YUV444P12:
				return 3;
		}

		throw new Exception("Unhandled pixel format");
	}

	/// <summary>
	/// This methods only exist to provide a support path for old code. You should use <see cref="ImagePlaneGPUFormat"/> instead.
	/// </summary>
	public static Octopus.Colori.GPU.Format? ToGpuFormat(this PixelFormat pixelFormat)
	{
		// Covers only the packed RGB formats, which have a single texture format; every YUV format
		// returns null instead of throwing.
		switch (pixelFormat)
		{
			case PixelFormat.RGBA16: return Octopus.Colori.GPU.Format.RGBA16_UNorm;
			case PixelFormat.BGRA8: return Octopus.Colori.GPU.Format.BGRA8_UNorm_sRGB;
			case PixelFormat.RGBA8: return Octopus.Colori.GPU.Format.RGBA8_UNorm_sRGB;
			case PixelFormat.RGBA16F: return Octopus.Colori.GPU.Format.Rgba16f;
			case PixelFormat.RGBA32F: return Octopus.Colori.GPU.Format.Rgba32f;
		}

		return null;
	}
	
	/// <summary>
	/// Returns the significant bits per sample rather than the storage size: P010 reports 10 here
	/// while DataBitDepth gives 16. All other formats, including the 16-bit packed and semi-planar
	/// YUV formats, defer to DataBitDepth.
	/// </summary>
	public static int DataPrecisionBits(this PixelFormat pixelFormat)
	{
		switch (pixelFormat)
		{
			case PixelFormat.P010: return 10;
			case PixelFormat.YUV420P10: return 10;
			case PixelFormat.YUV422P10: return 10;
			default: return pixelFormat.DataBitDepth();
		}
	}

	/// <summary>
	/// Returns the bits per sample as stored. LumaMinMax and ChromaMinMax use it for the full-range
	/// maximum, for example (1 &lt;&lt; 8) - 1 = 255 for NV12 and (1 &lt;&lt; 16) - 1 = 65535 for
	/// P010.
	/// </summary>
	public static int DataBitDepth(this PixelFormat pixelFormat)
	{
		switch (pixelFormat)
		{
			case PixelFormat.RGBA16: return 16;
			case PixelFormat.BGRA8: return 8;
			case PixelFormat.P010: return 16;
			case PixelFormat.Y210: return 16;
			case PixelFormat.P210: return 16;
			case PixelFormat.Y416: return 16;
			case PixelFormat.P416: return 16;
			case PixelFormat.V216: return 16;
			case PixelFormat.RGBA8: return 8;
			case PixelFormat.NV12: return 8;
			case PixelFormat.YUV420P: return 8;
			case PixelFormat.YUV422P: return 8;
			case PixelFormat.YUV420P10: return 10;
			case PixelFormat.YUV422P10: return 10;
			case PixelFormat.YUV444P12: return 12;
			case PixelFormat.RGBA16F: return 16;
			case PixelFormat.RGBA32F: return 32;
		}

		throw new Exception("Unhandled pixel format");
	}

	/// <summary>
	/// Returns the storage word size: the 10- and 12-bit planar formats sit in 16-bit words, so
	/// they report 16 here while DataBitDepth reports 10 or 12; every other format falls back to
	/// DataBitDepth.
	/// </summary>
	public static int ContainerBitDepth(this PixelFormat pixelFormat)
	{
		switch (pixelFormat)
		{
			case PixelFormat.P010:
			case PixelFormat.Y210:
			case PixelFormat.P210:
			case PixelFormat.Y416:
			case PixelFormat.P416:
			case PixelFormat.V216:
			case PixelFormat.YUV420P10:
			case PixelFormat.YUV422P10:
			case PixelFormat.YUV444P12:
				return 16;
		}

		return pixelFormat.DataBitDepth();
	}
	
	/// <summary>
	/// Returns the legal luma code range in the data's own units. In limited range, 8-bit formats
	/// use 16–235, 10-bit planar formats 64–940 and 12-bit 256–3760, and the 16-bit-word formats
	/// use the 10-bit limits multiplied by 64 (64 × 64 = 4096, 940 × 64 = 60160). Full range, or a
	/// format missing from the table, gives 0 to 2^DataBitDepth − 1.
	/// </summary>
	public static Vector2i LumaMinMax(this PixelFormat pixelFormat, GammaSpace gammaSpace)
	{
		// The 10- and 12-bit video range values are listed here:
		// https://en.wikipedia.org/wiki/YCbCr#10-bit_and_12-bit_systems
		
		if (!gammaSpace.IsFullRange())
		{
			switch (pixelFormat)
			{
				case PixelFormat.P010:      return new Vector2i(4096, 60160);
				case PixelFormat.YUV420P10: return new Vector2i(64, 940);
				case PixelFormat.YUV422P10: return new Vector2i(64, 940);
				case PixelFormat.YUV444P12: return new Vector2i(256, 3760);
				case PixelFormat.NV12:      return new Vector2i(16, 235);
				case PixelFormat.Y210:      return new Vector2i(4096, 60160);
				case PixelFormat.P210:      return new Vector2i(4096, 60160);
				case PixelFormat.Y416:      return new Vector2i(4096, 60160);
				case PixelFormat.P416:      return new Vector2i(4096, 60160);
				case PixelFormat.V216:      return new Vector2i(4096, 60160);
				case PixelFormat.YUV420P:   return new Vector2i(16, 235);
				case PixelFormat.YUV422P:   return new Vector2i(16, 235);
			}
		}

		return new Vector2i(0, (1 << pixelFormat.DataBitDepth()) - 1);
	}

	/// <summary>
	/// Follows the same scheme as LumaMinMax with the chroma limits: 16–240 at 8 bits, 64–960 at
	/// 10, 256–3840 at 12, and 960 × 64 = 61440 for the 16-bit-word formats. Full range gives the
	/// same span as luma.
	/// </summary>
	public static Vector2i ChromaMinMax(this PixelFormat pixelFormat, GammaSpace gammaSpace)
	{
		// The 10- and 12-bit video range values are listed here:
		// https://en.wikipedia.org/wiki/YCbCr#10-bit_and_12-bit_systems
		
		if (!gammaSpace.IsFullRange())
		{
			switch (pixelFormat)
			{
				case PixelFormat.P010:      return new Vector2i(4096, 61440);
				case PixelFormat.YUV420P10: return new Vector2i(64, 960);
				case PixelFormat.YUV422P10: return new Vector2i(64, 960);
				case PixelFormat.YUV444P12: return new Vector2i(256, 3840);
				case PixelFormat.NV12:      return new Vector2i(16, 240);
				case PixelFormat.Y210:      return new Vector2i(4096, 61440);
				case PixelFormat.P210:      return new Vector2i(4096, 61440);
				case PixelFormat.Y416:      return new Vector2i(4096, 61440);
				case PixelFormat.P416:      return new Vector2i(4096, 61440);
				case PixelFormat.V216:      return new Vector2i(4096, 61440);
				case PixelFormat.YUV420P:   return new Vector2i(16, 240);
				case PixelFormat.YUV422P:   return new Vector2i(16, 240);
			}
		}

		return new Vector2i(0, (1 << pixelFormat.DataBitDepth()) - 1);
	}
	
	/// <summary>
	/// The RGB formats report RGB444, and each YUV format is grouped by its 4:2:0, 4:2:2 or 4:4:4
	/// sampling whether it is packed, semi-planar or planar; an unlisted format throws.
	/// </summary>
	public static Colori.Core.ChromaFormat ChromaFormat(this PixelFormat pixelFormat)
	{
		switch (pixelFormat)
		{
			case PixelFormat.BGRA8:
			case PixelFormat.RGBA8:
			case PixelFormat.RGBA16:
			case PixelFormat.RGBA16F:
			case PixelFormat.RGBA32F:
				return Colori.Core.ChromaFormat.RGB444;

			case PixelFormat.P010:
			case PixelFormat.NV12:
			case PixelFormat.YUV420P:
			case PixelFormat.YUV420P10:
				return Colori.Core.ChromaFormat.YUV420;

			case PixelFormat.Y210:
			case PixelFormat.P210:
			case PixelFormat.V216:
			case PixelFormat.YUV422P:
			case PixelFormat.YUV422P10:
				return Colori.Core.ChromaFormat.YUV422;
			
			case PixelFormat.Y416:
			case PixelFormat.P416:
			case PixelFormat.YUV444P12:
				return Colori.Core.ChromaFormat.YUV444;
		}

		throw new Exception("Unhandled pixel format");
	}
}
