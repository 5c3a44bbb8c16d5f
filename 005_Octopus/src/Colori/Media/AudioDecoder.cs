using Octopus.Colori.Audio;
using Octopus.Colori.Core;
using Octopus.Colori.Core.IO;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Core.Timeline;

namespace Octopus.Colori.Media;

/// <summary>
/// Audio decoder for media readers.
/// </summary>
public sealed class AudioDecoder : IAudioDecoder
{
    /// <summary>
    /// Gets the mapping of supported containers to audio codecs.
    /// </summary>
    public static Dictionary<Container, Codec[]> SupportedContainerCodecs
    {
        get
        {
            // A new dictionary is built on every get, so callers may mutate the result without
            // affecting later lookups, but each lookup pays for the allocation.
            return new Dictionary<Container, Codec[]>() {
                { Container.Mov, [Codec.AAC, Codec.LPCM] },
                { Container.Mp4, [Codec.AAC] },
                { Container.M4v, [Codec.AAC] },
                { Container.Wav, [Codec.LPCM] },
            };
        }
    }

    /// <summary>
    /// Gets or sets the license used to obtain media readers.
    /// </summary>
    private ILicense License { get; set; }

    /// <summary>
    /// Creates a new instance of <see cref="AudioDecoder"/>.
    /// </summary>
    /// <param name="license">License provider used to obtain media readers.</param>
    public AudioDecoder(ILicense license)
    {
        // Stored only to hand to each created instance.
        License = license;
    }

    /// <inheritdoc/>
    public IMediaDecoderInstance CreateInstance(IClip clip)
    {
        // Each clip gets its own instance sharing this decoder's license; the reader itself is not
        // opened until first decode.
        return new AudioDecoderInstance(this, clip, License);
    }

    /// <inheritdoc/>
    public bool SupportsCodecContainer(Codec codec, Container container)
    {
        // A container missing from the map yields an empty array, so unknown containers report
        // false rather than throwing.
        return SupportedContainerCodecs.GetValueOrDefault(container, [])?.Contains(codec)
            ?? false;
    }

    /// <inheritdoc/>
    public void BlacklistHardwareDecoder(MediaAccelerator mediaAccelerator)
    {

    }
}
