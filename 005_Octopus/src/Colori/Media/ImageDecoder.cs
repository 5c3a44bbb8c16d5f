using Octopus.Colori.Core;
using Octopus.Colori.Core.Project;

namespace Octopus.Colori.Media;

/// <summary>
/// Image decoder for media readers.
/// </summary>
public sealed class ImageDecoder : IImageDecoder
{
    /// <summary>
    /// Gets the mapping of supported containers to image codecs.
    /// </summary>
    public static Dictionary<Container, Codec[]> SupportedContainerCodecs
    {
        get
        {
            // Rebuilt on each access, like the audio map; each image container maps to exactly one
            // codec.
            return new Dictionary<Container, Codec[]>() {
                { Container.Dng, [Codec.Tiff] },
                { Container.Jpeg, [Codec.Jpeg] },
                { Container.Png, [Codec.Png] },
                { Container.Bmp, [Codec.Bmp] },
                { Container.Gif, [Codec.Gif] },
                { Container.Tiff, [Codec.Tiff] },
                { Container.WebP, [Codec.WebP] },
            };
        }
    }

    /// <summary>
    /// Gets or sets the license used to obtain media readers.
    /// </summary>
    private ILicense License { get; set; }

    /// <summary>
    /// Creates a new instance of <see cref="ImageDecoder"/>.
    /// </summary>
    /// <param name="license">License provider used to obtain media readers.</param>
    public ImageDecoder(ILicense license)
    {
        License = license;
    }

    /// <inheritdoc/>
    public IMediaDecoderInstance CreateInstance(IClip clip)
    {
        // The instance defers opening the reader until the first Decode call.
        return new ImageDecoderInstance(this, clip, License);
    }

    /// <inheritdoc/>
    public bool SupportsCodecContainer(Codec codec, Container container)
    {
        // Unknown containers fall back to an empty array and report unsupported.
        return SupportedContainerCodecs.GetValueOrDefault(container, [])?.Contains(codec)
            ?? false;
    }

    /// <inheritdoc/>
    public MediaAccelerator BestHardwareDecoder(Core.IO.Image.Metadata metadata)
    {
        // Images always use the software path, regardless of the metadata.
        return MediaAccelerator.Ffmpeg;
    }

    /// <inheritdoc/>
    public void BlacklistHardwareDecoder(MediaAccelerator mediaAccelerator)
    {

    }

    /// <inheritdoc/>
    public void BlacklistHardwareDecoderFormat(MediaAccelerator mediaAccelerator, PixelFormat pixelFormat)
    {
        
    }
}
