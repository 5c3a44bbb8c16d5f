/*
 * Holds the target path and configuration for one image output and creates its ImageWriter lazily.
 * PrepareEncoder must run before Encode, which otherwise returns EncoderNotPrepared; LastError
 * mirrors the latest result of either call.
 */
using Octopus.Colori.Core;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Media;

public sealed class ImageEncoderInstance : IImageEncoderInstance
{
    public ImageEncoderInstance(IImageEncoder encoder, Uri path, Container container, IImageEncoderConfiguration configuration,
        IContext? computeContext)
    {
        Encoder = encoder;
        Path = path;
        Configuration = configuration;
    }

    public Error LastError { get; private set; }

    public IImageEncoder Encoder { get; }

    private ImageWriter? Writer { get; set; }

    private Uri Path { get; }

    private IImageEncoderConfiguration Configuration { get; }

    public void Dispose()
    {
        // Only drops the writer, so Encode returns EncoderNotPrepared until PrepareEncoder runs
        // again.
        Writer = null;
    }

    public IReadOnlySet<PixelFormat> PrepareEncoder(IContext? context, out Error error)
    {
        // Repeated calls reuse the existing writer.
        Writer ??= new ImageWriter(Configuration);
        error = Error.None;
        LastError = error;
        return Writer.SupportedPixelFormats;
    }

    public Error Encode(IFrame frame, IContext? context, IQueue? queue)
    {
        return LastError = Writer?.Encode(Path, frame, queue) ?? Error.EncoderNotPrepared;
    }
}
