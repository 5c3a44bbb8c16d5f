/*
 * Drives the media readers, encoders and frames directly on the fixture's OpenCL context and
 * compares them with ffmpeg-made references in the fixture folder. Metadata is checked for stills,
 * movies and a WAV. Decoding is compared byte for byte with raw ffmpeg dumps for images and luma,
 * and within a tolerance for float audio. The write tests encode a synthetic ramp or a split
 * picture, read it back through the same readers and compare mean differences. Picture, Pack,
 * Unpack and MeanDifference build and compare those levels for 8-bit and 16-bit planes.
 */
using System.Runtime.InteropServices;
using OpenTK.Mathematics;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Correction;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.Media;
using ImageMetadata = Octopus.Colori.Core.IO.Image.Metadata;
using VideoMetadata = Octopus.Colori.Core.IO.Video.Metadata;

namespace Octopus.Colori.Tests.Media;

/// <summary>
/// The media jobs through 005's readers, writers and encoders on the PoCL context. The decoders'
/// instances need a clip, a clip needs the licence part (003), which does not build yet, so
/// decoding is tested through the readers the decoder instances call.
/// </summary>
public class MediaTests(MediaFixture fixture) : IClassFixture<MediaFixture>
{
	/// <summary>
	/// Every fixture picture is 320x240, so one size serves the metadata, decode and encode checks.
	/// </summary>
	static readonly Vector2i Size = new(320, 240);
	IContext Context => fixture.Context;

	[Fact]
	public void MetadataOfImagesVideosAndAudioIsRead()
	{
		foreach (var (name, codec) in new[] { ("still.png", Codec.Png), ("still.jpg", Codec.Jpeg) })
		{
			using var reader = new SkiaImageReader(fixture.Path(name), out var error);
			var metadata = new ImageMetadata(reader);
			Assert.Equal((Error.None, Size, codec, Orientation.Normal), (error, metadata.Dimensions, metadata.Codec, metadata.Orientation));
		}
		// rotated.mp4 differs from h264.mp4 only by its rotate tag, so only the orientation
		// changes; prores.mov is one second, hence 25 frames.
		foreach (var (name, frames, codec, audioCodec, orientation) in new[] {
			("h264.mp4", 50UL, Codec.H264, Codec.AAC, Orientation.Normal),
			("rotated.mp4", 50UL, Codec.H264, Codec.AAC, Orientation.Rotated90),
			("prores.mov", 25UL, Codec.ProRes422HQ, Codec.LPCM, Orientation.Normal) })
		{
			using var reader = new VideoReader(fixture.Path(name), out var error);
			var metadata = new VideoMetadata(reader);
			Assert.Equal((Error.None, Size, new Rational(25, 1), frames, codec, orientation),
				(error, metadata.Dimensions, metadata.Framerate, metadata.DurationFrames, metadata.Codec, metadata.Orientation));
			Assert.Equal((true, audioCodec, 48000, 2), (metadata.HasAudio, metadata.AudioCodec, metadata.SampleRate, metadata.ChannelCount));
		}
		using var wav = new AudioReader(fixture.Path("tone.wav"), out var wavError);
		var track = wav.Tracks.Single();
		// One second at 44,100 Hz gives 44,100 frames, each frame counting one stereo pair.
		Assert.Equal((Error.None, Codec.LPCM, 44100, 2, 44100UL), (wavError, wav.Codec, track.SampleRate, track.ChannelCount, track.DurationFrames));
	}

	[Theory]
	[InlineData("still.png", PixelFormat.BGRA8, "bgra")]
	[InlineData("still.tiff", PixelFormat.RGBA8, "rgba")]
	public void ImageIsDecodedIntoAFrame(string name, PixelFormat format, string ffmpegFormat)
	{
		// The raw dump is ffmpeg's decode in the pixel order expected from the reader, so the
		// plane must equal it byte for byte.
		fixture.Ffmpeg($"-i {name} -f rawvideo -pix_fmt {ffmpegFormat} {name}.raw");
		// PNG goes through Skia, as the licence routes it; TIFF through the native reader.
		using IImageReader reader = name.EndsWith(".png") ? new SkiaImageReader(fixture.Path(name), out _) : new ImageReader(fixture.Path(name), out _);
		// The frame's pixel format comes from the metadata alone, so it can be checked before any
		// decoding.
		using var frame = new Frame(new ImageMetadata(reader), Context, MemoryDeviceAccess.Default, MemoryHostAccess.Default);
		Assert.Equal(format, frame.PixelFormat);
		Assert.Equal(Error.None, reader.PrepareDecoder());
		Assert.Equal(Error.None, reader.Decode(frame, Context.DefaultQueue));
		// The frame is marked upside down while its bytes still equal ffmpeg's dump row for row,
		// so the mark does not reorder the plane.
		Assert.True(frame.Metadata.UpsideDown);
		Assert.Equal(File.ReadAllBytes(fixture.Path(name + ".raw")), MediaFixture.ReadPlane(Context.DefaultQueue, frame.Buffers[0]));
	}

	[Fact]
	public void VideoFrameIsDecodedAtItsIndexAlsoBackwards()
	{
		// Passthrough keeps each decoded frame without dropping or repeating any, so frame i of
		// the dump starts at i times the frame size.
		fixture.Ffmpeg("-i h264.mp4 -fps_mode passthrough -f rawvideo -pix_fmt yuv420p h264.yuv");
		var reference = File.ReadAllBytes(fixture.Path("h264.yuv"));
		// A 4:2:0 frame is a full luma plane plus two quarter-size chroma planes, 76,800 + 2 ×
		// 19,200 = 115,200 bytes, and only the first 76,800 are compared.
		const int luma = 320 * 240, frameBytes = luma * 3 / 2;
		using var reader = new VideoReader(fixture.Path("h264.mp4"), out _);
		using var queue = Context.CreateQueue();
		Assert.Equal(Error.None, reader.PrepareDecoder(MediaAccelerator.Ffmpeg, 4, Context));
		// The first call makes the frame for index 30; later indices refill that frame through the
		// other overload.
		using var frame = reader.DecodeVideoFrame(new VideoMetadata(reader), 30, 0, Context, queue, out var error);
		Assert.Equal((Error.None, PixelFormat.YUV420P), (error, frame!.PixelFormat));
		// The order seeks back from 30 to 7, steps on to 8, jumps to the last frame 49 and returns
		// to 0, so the checks cross keyframes in both directions.
		foreach (var index in new ulong[] { 30, 7, 8, 49, 0 })
		{
			if (index != 30)
				Assert.Equal(Error.None, reader.DecodeVideoFrame(index, 0, frame, Context, queue));
			var plane = MediaFixture.ReadPlane(queue, frame.Buffers[0]);
			Assert.True(reference.AsSpan((int)index * frameBytes, luma).SequenceEqual(plane), $"frame {index}");
		}
	}

	[Theory]
	[InlineData("tone.wav", 44100)]
	[InlineData("h264.mp4", 96000)]
	public void AudioIsDecodedFromAGivenSample(string name, int length)
	{
		// f32le writes interleaved floats, so stereo frame s starts at float 2s.
		fixture.Ffmpeg($"-i {name} -f f32le {name}.f32");
		var reference = MemoryMarshal.Cast<byte, float>(File.ReadAllBytes(fixture.Path(name + ".f32")));
		using var reader = new AudioReader(fixture.Path(name), out _);
		Assert.Equal(Error.None, reader.PrepareDecoder());
		// tone.wav holds 44,100 frames; the movie's 96,000 are two seconds at 48 kHz.
		Assert.Equal((ulong)length, reader.Tracks[0].DurationFrames);
		// Room for 1000 stereo frames, the most asked for in one call.
		var buffer = new float[2000];
		foreach (var start in new[] { 30000, 1000, length - 500 })
		{
			// Starting 500 frames before the end asks for 1000 but gets 500, the Math.Min case;
			// Zip stops at the expected slice, so older samples further on in the buffer are not
			// compared.
			var frames = (int)reader.DecodeFrames((ulong)start, 0, buffer, 1000, out var error);
			Assert.Equal((Error.None, Math.Min(1000, length - start)), (error, frames));
			// AAC decodes again after a seek, so its samples may differ by 1e-4; one sample off differs by 7e-3.
			var expected = reference.Slice(start * 2, frames * 2).ToArray();
			Assert.True(expected.Zip(buffer).All(pair => Math.Abs(pair.First - pair.Second) < 1e-3), $"from {start}");
		}
	}

	[Theory]
	[InlineData("written.mp4", Container.Mp4, Codec.H264, Codec.AAC)]
	[InlineData("written.mov", Container.Mov, Codec.ProRes422HQ, Codec.LPCM)]
	public void VideoIsWrittenAndReadsBack(string name, Container container, Codec videoCodec, Codec audioCodec)
	{
		// Support for the pair is checked first, so a missing codec fails here rather than inside
		// encoding.
		var encoder = new AvEncoder();
		Assert.True(encoder.SupportsCodecContainer(videoCodec, container) && encoder.SupportedAudioCodecs.Contains(audioCodec));
		using var queue = Context.CreateQueue();
		using (var instance = (IVideoEncoderInstance)encoder.CreateInstance(new Uri(fixture.Path(name)), container, new VideoConfiguration(videoCodec, audioCodec, Size), Context))
		{
			// The frame is built in the first pixel format the encoder accepts, so plane count and
			// sample width follow the codec.
			var formats = instance.PrepareEncoder(Context, out var error);
			Assert.Equal(Error.None, error);
			using var frame = new Frame(new FrameMetadata(GammaSpace.Rec709, ColorSpace.Rec709), formats.First(), Size, Context, MemoryDeviceAccess.WriteOnly, MemoryHostAccess.Read);
			// At 25 fps and 48 kHz a frame spans 1920 sample frames, 3840 interleaved stereo
			// floats.
			var tone = new float[1920 * 2];
			for (var n = 0; n < 25; n++)
			{
				for (var plane = 0; plane < frame.Buffers.Length; plane++)
					queue.ModifyImage(frame.Buffers[plane], default, frame.Buffers[plane].Dimensions, Pack(Picture(frame.Buffers[plane], n, plane), frame.Buffers[plane].Format));
				Assert.Equal(Error.None, instance.EncodeVideo(0, frame, Context, queue));
				for (var i = 0; i < tone.Length; i++)
					tone[i] = 0.25f * MathF.Sin((n * 1920 + i / 2) * 440 * MathF.Tau / 48000);
				Assert.Equal(Error.None, instance.EncodeAudio(0, tone, 1920));
			}
			// Finalizing inside the using, before the file is reopened, completes the container
			// the reader then opens.
			Assert.Equal(Error.None, instance.Finalize());
		}
		using var reader = new VideoReader(fixture.Path(name), out var readError);
		var metadata = new VideoMetadata(reader);
		Assert.Equal((Error.None, Size, 25UL, videoCodec, audioCodec, 48000, 2),
			(readError, metadata.Dimensions, metadata.DurationFrames, metadata.Codec, metadata.AudioCodec, metadata.SampleRate, metadata.ChannelCount));
		Assert.Equal(Error.None, reader.PrepareDecoder(MediaAccelerator.Ffmpeg, 4, Context));
		// Frame 17 must match its own ramp within 2 levels, while frame 16's ramp is 6 levels
		// darker, so a mean above 4 against it shows the seek did not land one frame off.
		using var decoded = reader.DecodeVideoFrame(metadata, 17, 0, Context, queue, out var decodeError);
		var luma = Unpack(MediaFixture.ReadPlane(queue, decoded!.Buffers[0]), decoded.Buffers[0].Format);
		Assert.True(MeanDifference(luma, Picture(decoded.Buffers[0], 17, 0)) < 2, "frame 17");
		Assert.True(MeanDifference(luma, Picture(decoded.Buffers[0], 16, 0)) > 4, "not frame 16");
	}

	[Theory]
	[InlineData("written.png", Container.Png, Codec.Png)]
	[InlineData("written.jpg", Container.Jpeg, Codec.Jpeg)]
	[InlineData("written.webp", Container.WebP, Codec.WebP)]
	public void ImageIsWrittenAndReadsBack(string name, Container container, Codec codec)
	{
		var encoder = new ImageEncoder();
		Assert.True(encoder.SupportsCodecContainer(codec, container));
		var queue = Context.DefaultQueue;
		// Left half red, right half blue, in BGRA.
		var picture = Enumerable.Range(0, Size.X * Size.Y).SelectMany(i => i % Size.X < Size.X / 2 ? new byte[] { 0, 0, 255, 255 } : [255, 0, 0, 255]).ToArray();
		using (var instance = (IImageEncoderInstance)encoder.CreateInstance(new Uri(fixture.Path(name)), container, new ImageConfiguration(codec, Size), Context))
		{
			var formats = instance.PrepareEncoder(Context, out var error);
			Assert.Equal((Error.None, PixelFormat.BGRA8), (error, formats.First()));
			using var frame = new Frame(new FrameMetadata(GammaSpace.sRGB, ColorSpace.Rec709), PixelFormat.BGRA8, Size, Context, MemoryDeviceAccess.ReadWrite, MemoryHostAccess.ReadWrite);
			queue.ModifyImage(frame.Buffers[0], default, Size, picture);
			// The upload must finish before Encode reads the frame.
			queue.WaitForComplete();
			Assert.Equal(Error.None, instance.Encode(frame, Context, queue));
		}
		using var reader = new SkiaImageReader(fixture.Path(name), out var readError);
		Assert.Equal((Error.None, codec, Size), (readError, reader.Codec, reader.Dimensions));
		using var decoded = new Frame(new ImageMetadata(reader), Context, MemoryDeviceAccess.Default, MemoryHostAccess.Default);
		Assert.Equal(Error.None, reader.Decode(decoded, queue));
		var pixels = MediaFixture.ReadPlane(queue, decoded.Buffers[0]).Select(b => (double)b).ToArray();
		// A mean tolerance under 4 levels lets lossy JPEG and WebP pass the same check as PNG.
		Assert.True(MeanDifference(pixels, picture.Select(b => (int)b).ToArray()) < 4);
	}

	[Fact]
	public void MissingAndUnsupportedFilesGiveTheirErrors()
	{
		var missing = fixture.Path("missing.mp4");
		// Missing files give FileNotFound from each reader; a text movie gives BadFile, while Skia
		// gives CodecUnsupported for a text PNG.
		using (new VideoReader(missing, out var error)) Assert.Equal(Error.FileNotFound, error);
		using (new AudioReader(missing, out var error)) Assert.Equal(Error.FileNotFound, error);
		using (new ImageReader(fixture.Path("missing.png"), out var error)) Assert.Equal(Error.FileNotFound, error);
		using (new SkiaImageReader(fixture.Path("missing.png"), out var error)) Assert.Equal(Error.FileNotFound, error);
		using (new VideoReader(fixture.Path("text.mp4"), out var error)) Assert.Equal(Error.BadFile, error);
		using (new SkiaImageReader(fixture.Path("text.png"), out var error)) Assert.Equal(Error.CodecUnsupported, error);
		// LPCM goes only into MOV.
		Assert.False(new AvEncoder().SupportsCodecContainer(Codec.ProRes422HQ, Container.Mp4));
		using var instance = (IVideoEncoderInstance)new AvEncoder().CreateInstance(new Uri(fixture.Path("lpcm.mp4")), Container.Mp4,
			new VideoConfiguration(Codec.H264, Codec.LPCM, Size), Context);
		// CreateInstance takes LPCM for MP4, and the refusal comes only when PrepareEncoder runs.
		instance.PrepareEncoder(Context, out var prepareError);
		Assert.Equal(Error.CodecUnsupported, prepareError);
	}

	/// <summary>
	/// Frame n of a written video in 8-bit levels: a horizontal luma ramp that brightens by 6 levels
	/// a frame, with neutral chroma. 16-bit planes hold them as 10-bit samples.
	/// </summary>
	static int[] Picture(IImage2D plane, int n, int index) =>
		Enumerable.Range(0, plane.Dimensions.X * plane.Dimensions.Y).Select(i => index == 0 ? 40 + 6 * n + i % plane.Dimensions.X * 40 / plane.Dimensions.X : 128).ToArray();

	/// <summary>
	/// For R16Unorm, level 100 is written as the ushort 400; other formats get one byte per level.
	/// Picture's levels reach at most 40 + 6 × 24 + 39 = 223 for frames up to 24, so they fit in a
	/// byte.
	/// </summary>
	static byte[] Pack(int[] levels, Format format) =>
		format == Format.R16Unorm ? MemoryMarshal.AsBytes(levels.Select(l => (ushort)(l * 4)).ToArray().AsSpan()).ToArray() : levels.Select(l => (byte)l).ToArray();

	/// <summary>
	/// Dividing 16-bit samples by 4 brings both formats back to 8-bit levels, so one tolerance
	/// serves both.
	/// </summary>
	static double[] Unpack(byte[] data, Format format) =>
		format == Format.R16Unorm ? MemoryMarshal.Cast<byte, ushort>(data).ToArray().Select(s => s / 4.0).ToArray() : data.Select(b => (double)b).ToArray();

	static double MeanDifference(double[] a, int[] b)
	{
		// Lengths are checked first, since Zip alone would drop the longer array's tail.
		Assert.Equal(a.Length, b.Length);
		return a.Zip(b, (x, y) => Math.Abs(x - y)).Average();
	}
}
