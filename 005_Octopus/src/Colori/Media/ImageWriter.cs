/*
 * Encodes the first image buffer of a frame to a file or stream as PNG, JPEG or WebP with
 * SkiaSharp. The path overload checks the pixel format and creates the file. It then hands off to
 * the stream overload. That overload maps the GPU image read-only through the queue and wraps the
 * mapped bytes in an SKPixmap. It picks the encoder from the configured codec and unmaps the image
 * afterwards. Failures come back as Error values, not exceptions.
 */
using Octopus.Colori.Core;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU.Compute;
using OpenTK.Mathematics;
using SkiaSharp;

namespace Octopus.Colori.Media;

public sealed class ImageWriter : IImageWriter, IMediaWriter
{
    /// <summary>
    /// A new set is built on each access, and only BGRA8 and RGBA8 are accepted.
    /// </summary>
    public IReadOnlySet<PixelFormat> SupportedPixelFormats => new HashSet<PixelFormat> {
        PixelFormat.BGRA8, PixelFormat.RGBA8
    };

    IImageEncoderConfiguration Configuration { get; set; }

    public ImageWriter(IImageEncoderConfiguration configuration) {
        // The writer keeps a clone of the configuration and reads codec and options from that
        // copy.
        Configuration = (IImageEncoderConfiguration)configuration.Clone();
    }

    public Error Encode(Uri path, IFrame frame, IQueue queue) {
        if(!SupportedPixelFormats.Contains(frame.PixelFormat))
            return Error.UnsupportedPixelFormat;

        try {
            using FileStream fs = File.Create(path.LocalPath);
            // Any exception here, such as from File.Create, becomes FileAccessError; the stream
            // overload catches its own.
            return Encode(fs, frame.Buffers[0], frame.PixelFormat, frame.Dimensions, queue);
        } catch (Exception ex) {
            System.Diagnostics.Trace.WriteLine($"Error creating file at path {path.LocalPath}: {ex.Message}");
            return Error.FileAccessError;
        }
    }

    public unsafe Error Encode(Stream stream, IImage2D image, PixelFormat pixelFormat, Vector2i dimensions, IQueue queue, bool forceOpaque = false) {
        try {
            // The returned length is the mapped byte count handed to the pixmap.
            byte* ptr = queue.MapImage(image, Vector2i.Zero, dimensions, MapAccess.ReadOnly, out uint length);
            try {
                using SKPixmap buffer = new(new SKImageInfo(dimensions.X, dimensions.Y, pixelFormat.ToSKColorType(forceOpaque), SKAlphaType.Opaque), (IntPtr)ptr, (int)length);
                // Quality is read from "jpeg-quality" or "webp-quality", parsed and clamped to
                // 1–100, so "150" gives 100; a missing or unparsable value gives 75.
                return Configuration.Codec switch {
                    Codec.Png => buffer.Encode(stream, SKPngEncoderOptions.Default) ? Error.NoError : Error.UnknownEncoderError,
                    Codec.Jpeg => 
                        buffer.Encode(stream,
                            new SKJpegEncoderOptions(
                                Configuration.Options.TryGetValue("jpeg-quality", out string? quality) && int.TryParse(quality, out int level) ? int.Clamp(level, 1, 100) : 75,
                                SKJpegEncoderDownsample.Downsample420, SKJpegEncoderAlphaOption.Ignore)) ? 
                        Error.NoError : Error.UnknownEncoderError,
                    Codec.WebP => 
                        buffer.Encode(stream,
                            new SKWebpEncoderOptions(
                                SKWebpEncoderCompression.Lossy,
                                Configuration.Options.TryGetValue("webp-quality", out string? quality) && int.TryParse(quality, out int level) ? int.Clamp(level, 1, 100) : 75
                            )) ?
                        Error.NoError : Error.UnknownEncoderError,
                    _ => Error.UnsupportedPixelFormat
                };
            } finally {
                // This runs in finally so the image is unmapped even when encoding throws.
                queue.UnmapImage(image, ptr);
            }
        } catch  {
            // Any failure, including mapping, becomes IOError.
            return Error.IOError;
        }
        
    }
}
