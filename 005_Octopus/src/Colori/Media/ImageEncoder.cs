/*
 * Describes what the image encoder can do: JPEG, PNG and WebP each pair only with their own
 * container, no hardware acceleration is offered, and JPEG and WebP expose a quality option while
 * PNG has none. CreateInstance checks that the configuration is image-specific and hands the work
 * to an ImageEncoderInstance.
 */
using Octopus.Colori.Core;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Media;

public sealed class ImageEncoder : IImageEncoder
{
    /// <summary>
    /// A new dictionary is built on each access, so callers changing it do not affect one another.
    /// </summary>
    public static Dictionary<Container, Codec[]> SupportedContainerCodecs =>
        new() { { Container.Jpeg, [ Codec.Jpeg ] }, { Container.Png, [ Codec.Png ] }, { Container.WebP, [ Codec.WebP ] } };

    /// <summary>
    /// Always None; the codec, bit depth and chroma arguments are ignored.
    /// </summary>
    public MediaAccelerator BestHardwareEncoder(Codec codec, int? bitDepth = null, ChromaFormat? chromaFormat = null)
    {
        return MediaAccelerator.None;
    }

    /// <summary>
    /// Does nothing, since there are no hardware encoders to block.
    /// </summary>
    public void BlacklistHardwareEncoder(MediaAccelerator mediaAccelerator, Codec? codec, int? bitDepth, ChromaFormat? chromaFormat)
    {
    }

    public IMediaEncoderInstance CreateInstance(Uri path, Container container, IMediaEncoderConfiguration configuration,
        IContext? computeContext)
    {
        // A wrong configuration type throws rather than returning an Error value.
        if (configuration is not IImageEncoderConfiguration imageConfig)
        {
            throw new ArgumentException("Invalid configuration type. Expected IImageEncoderConfiguration.", nameof(configuration));
        }

        return new ImageEncoderInstance(this, path, container, imageConfig, computeContext);
    }

    public IMediaEncoderOption[] Options(Codec codec)
    {
        switch (codec)
        {
            case Codec.Jpeg:
                return [ new JpegQualityOption() ];
            case Codec.WebP:
                return [ new WebPQualityOption() ];
            // PNG and any other codec get an empty option list.
            default:
                return [ ];
        }
    }

    public IDictionary<string, IMediaEncoderOption[]>? Presets(Codec codec)
    {
        // Null means the codec has no presets.
        return null;
    }

    public bool SupportsCodecContainer(Codec codec, Container container)
    {
        switch (codec)
        {
            case Codec.Jpeg:
                return container == Container.Jpeg;
            case Codec.Png:
                return container == Container.Png;
            case Codec.WebP:
                return container == Container.WebP;
            default:
                return false;
        }
    }
}
