/*
 * Makes the test media once per test class. The constructor opens an OpenCL compute context and
 * runs ffmpeg to write stills, movies and a tone into a fresh temporary folder; Dispose frees the
 * context and deletes the folder. Tests reach files through Path and run their own ffmpeg
 * conversions into the same folder for reference data. ReadPlane copies a GPU plane back to host
 * bytes sized by PixelBytes, and the two configuration classes hand encoders fixed settings.
 */
using System.Diagnostics;
using OpenTK.Mathematics;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Correction;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using OpenCLContext = Octopus.Colori.GPU.OpenCL.Compute.Context;

namespace Octopus.Colori.Tests.Media;

/// <summary>
/// Media made once with the ffmpeg command in a temporary folder, and the PoCL compute context.
/// </summary>
public sealed class MediaFixture : IDisposable
{
	/// <summary>
	/// A uniquely named directory for each fixture instance; Dispose removes it together with
	/// everything tests wrote into it.
	/// </summary>
	public string Folder { get; } = Directory.CreateTempSubdirectory("colori-media-").FullName;
	public IContext Context { get; }

	public MediaFixture()
	{
		// Without an OpenCL device the whole class fails here, before any media is made.
		Context = OpenCLContext.CreateContext(null) ?? throw new InvalidOperationException("No OpenCL device");
		// Every picture file made here starts from this 320x240, 25 fps source, with a duration
		// appended per file.
		const string video = "-f lavfi -i testsrc2=s=320x240:r=25";
		Ffmpeg($"{video}:d=1 -frames:v 1 still.png");
		Ffmpeg($"{video}:d=1 -frames:v 1 still.jpg");
		Ffmpeg($"{video}:d=1 -frames:v 1 -pix_fmt rgb24 still.tiff");
		// Two seconds at 25 fps gives 50 frames, with a keyframe every 12 frames, so a frame lies
		// up to 11 frames past its keyframe; -shortest ends at the shorter of picture and tone.
		Ffmpeg($"{video}:d=2 -f lavfi -i sine=f=440:r=48000:d=2 -ac 2 -c:v libx264 -g 12 -pix_fmt yuv420p -c:a aac -shortest h264.mp4");
		// Profile 3 of prores_ks is ProRes 422 HQ; one second gives 25 frames.
		Ffmpeg($"{video}:d=1 -f lavfi -i sine=f=440:r=48000:d=1 -ac 2 -c:v prores_ks -profile:v 3 -c:a pcm_s16le prores.mov");
		Ffmpeg("-f lavfi -i sine=f=440:r=44100:d=1 -ac 2 tone.wav");
		// Shown turned a quarter counter-clockwise, as EXIF orientation 8.
		Ffmpeg("-i h264.mp4 -c copy -metadata:s:v:0 rotate=90 rotated.mp4");
		// Text under media extensions, for the bad-file and unsupported-codec cases.
		File.WriteAllText(Path("text.mp4"), "not a movie");
		File.WriteAllText(Path("text.png"), "not an image");
	}

	public string Path(string name) => System.IO.Path.Combine(Folder, name);

	/// <summary>
	/// Runs ffmpeg in the media folder; "-f rawvideo"/"-f f32le" outputs serve as reference pictures and samples.
	/// </summary>
	public void Ffmpeg(string arguments)
	{
		// -v error limits stderr to real errors and -y overwrites, so a repeated conversion
		// replaces its output.
		using var process = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + arguments)
		{
			WorkingDirectory = Folder, RedirectStandardError = true
		})!;
		// Reading stderr to the end before WaitForExit keeps a full pipe from blocking the
		// process.
		var error = process.StandardError.ReadToEnd();
		process.WaitForExit();
		Assert.True(process.ExitCode == 0, $"ffmpeg {arguments}: {error}");
	}

	/// <summary>
	/// The bytes of one plane of a frame, rows packed.
	/// </summary>
	public static unsafe byte[] ReadPlane(IQueue queue, IImage2D image)
	{
		// Queued writes or decodes must finish before the read sees their result.
		queue.WaitForComplete();
		// Rows are packed with no padding: a 320x240 R8Unorm plane is 76,800 bytes.
		var data = new byte[image.Dimensions.X * image.Dimensions.Y * PixelBytes(image.Format)];
		fixed (byte* p = data)
			queue.ReadImage(image, (nint)p);
		return data;
	}

	/// <summary>
	/// Any format not listed counts as 4 bytes a pixel, as 8-bit RGBA and BGRA are.
	/// </summary>
	public static int PixelBytes(Format format) => format switch
	{
		Format.R8Unorm => 1,
		Format.RG8Unorm or Format.R16Unorm => 2,
		Format.RGBA16_UNorm => 8,
		_ => 4
	};

	public void Dispose()
	{
		Context.Dispose();
		Directory.Delete(Folder, true);
	}
}

/// <summary>
/// What the publishers hand the encoders.
/// </summary>
public sealed class VideoConfiguration(Codec videoCodec, Codec audioCodec, Vector2i dimensions) : IVideoEncoderConfiguration
{
	public Codec VideoCodec => videoCodec;
	public Codec AudioCodec => audioCodec;
	public Vector2i Dimensions => dimensions;
	/// <summary>
	/// Rate, colour and audio are fixed, so every written movie is 25 fps stereo at 48 kHz,
	/// whichever codecs are asked for.
	/// </summary>
	public Rational Framerate => new(25, 1);
	public Timecode Timecode => default;
	public GammaSpace GammaSpace => GammaSpace.Rec709;
	public ColorSpace ColorSpace => ColorSpace.Rec709;
	public int AudioRate => 48000;
	public int AudioChannels => 2;
	public Orientation Orientation => Orientation.Normal;
	public IDictionary<string, string> Options { get; } = new Dictionary<string, string>();
	/// <summary>
	/// Clone hands back this same instance, so a change to Options is seen through every copy.
	/// </summary>
	public IMediaEncoderConfiguration Clone() => this;
}

public sealed class ImageConfiguration(Codec codec, Vector2i dimensions) : IImageEncoderConfiguration
{
	public Codec Codec => codec;
	public Vector2i Dimensions => dimensions;
	public IDictionary<string, string> Options { get; } = new Dictionary<string, string>();
	public IMediaEncoderConfiguration Clone() => this;
}
