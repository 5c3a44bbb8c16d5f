/*
 * Reads an image through SkiaSharp instead of the native library: the constructor opens a file
 * stream and creates an SKCodec, both of which stay open until Dispose. Valid and Supported become
 * true only when both steps succeed. Gamma and colour space are fixed at sRGB and Rec709 instead
 * of being read from the file. Decode maps the first frame buffer for writing, has the codec write
 * unpremultiplied pixels straight into it, and unmaps it in a finally block.
 */
using Octopus.Colori.Correction;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using OpenTK.Mathematics;
using SkiaSharp;
using System.IO;

namespace Octopus.Colori.Media;

public sealed class SkiaImageReader : IImageReader
{
    public string FilePath { get; private set; }

    public bool Valid { get; private set; }

    public bool Supported { get; private set; }

    private Stream? Stream { get; set; }

    private SKCodec? SkCodec { get; set; }

    public SkiaImageReader(string filePath, out Error error)
    {
        FilePath = filePath;
        // Any exception during opening, such as an IO failure, is reported as CodecUnsupported.
        try
        {
            if (!File.Exists(filePath))
            {
                error = Error.FileNotFound;
                return;
            }

            Stream = File.OpenRead(filePath);
            // The stream is kept in a property so Dispose can close it.
            SkCodec = SKCodec.Create(Stream);

            // When Skia cannot recognise the data, the stream stays open until Dispose.
            if (SkCodec == null)
            {
                error = Error.CodecUnsupported;
                return;
            }

            Valid = true;
            Supported = true;
            error = Error.None;
        }
        catch
        {
            error = Error.CodecUnsupported;
        }
    }

    public Vector2i Dimensions => new(SkCodec!.Info.Width, SkCodec.Info.Height);

    public Orientation Orientation => SkCodec!.EncodedOrigin.ToOrientation();

    public Codec Codec => SkCodec!.EncodedFormat.Codec();

    /// <summary>
    /// There is no preparation step, so PrepareDecoder and ResetDecoder below do nothing.
    /// </summary>
    public bool DecoderPrepared => true;

    public Container Container
    {
        get
        {
            if (Containers.ForExtension(Path.GetExtension(FilePath)) is not { } container)
            {
                throw new NotSupportedException("Unknown container for image: " + Path.GetExtension(FilePath));
            }
            return container;
        }
    }

    public PixelFormat CodecFormat => SkCodec!.Info.ColorType.PixelFormat();

    public GammaSpace GammaSpace => GammaSpace.sRGB;

        public ColorSpace ColorSpace => ColorSpace.Rec709;

    public void ResetDecoder()
    {}

    public Error PrepareDecoder()
    {
        return Error.None;
    }

    public unsafe Error Decode(IFrame frame, IQueue queue)
    {
        if (CodecFormat is PixelFormat.BGRA8 or PixelFormat.RGBA8 or PixelFormat.RGBA16)
        {
            try
            {
                // Only plane 0 is written; the rowBytes returned by the mapping is passed as the
                // stride, so any row padding is respected.
                var data = queue.MapImage(frame.Buffers[0], new(0, 0), Dimensions, MapAccess.WriteOnly, out var rowBytes);
                try
                {
                    var info = new SKImageInfo(Dimensions.X, Dimensions.Y, CodecFormat.ToSKColorType(false), SKAlphaType.Unpremul);
                    var result = SkCodec!.GetPixels(info, (nint)data, (int)rowBytes, default);
                    // IncompleteInput is accepted, so a truncated file still returns Error.None
                    // with partial pixels.
                    if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
                    {
                        return Error.CodecUnsupported;
                    }
                }
                finally
                {
                    // Unmaps even when the check above returns early.
                    queue.UnmapImage(frame.Buffers[0], data);
                }
                frame.Metadata.UpsideDown = true;
            }
            catch
            {
                // Any exception from mapping or decoding is reported as DecoderNotPrepared.
                return Error.DecoderNotPrepared;
            }
            return Error.None;
        }
        return Error.CodecUnsupported;
    }

    /// <summary>
    /// Disposes the codec before the stream it reads from; repeated calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (SkCodec != null)
        {
            SkCodec.Dispose();
            SkCodec = null;
        }
        if (Stream != null)
        {
            Stream.Dispose();
            Stream = null;
        }
    }
}
