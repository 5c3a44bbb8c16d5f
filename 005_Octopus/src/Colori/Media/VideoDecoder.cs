using Octopus.Colori.Core;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Core.IO.Image;
using System.Diagnostics;

namespace Octopus.Colori.Media;

/// <summary>
/// Video decoder for media readers.
/// </summary>
public sealed partial class VideoDecoder : IVideoDecoder
{
    /// <summary>
    /// Gets or sets the set of hardware decoders blacklisted for this decoder.
    /// </summary>
    private HashSet<MediaAccelerator> HardwareDecoderBlacklist { get; set; }

    /// <summary>
    /// Gets or sets the set of hardware decoders blacklisted for specific pixel formats for this decoder.
    /// </summary>
    private IDictionary<MediaAccelerator, HashSet<PixelFormat>> HardwareDecoderFormatBlacklist { get; set; }

    /// <summary>
    /// Gets or sets the license used to obtain media readers.
    /// </summary>
    private ILicense License { get; set; }

    /// <summary>
    /// Creates a new instance of <see cref="VideoDecoder"/>.
    /// </summary>
    /// <param name="license">License provider used to obtain media readers.</param>
    public VideoDecoder(ILicense license)
    {
        // Both blacklists start empty and only ever grow during this decoder's lifetime, so a
        // failed accelerator stays excluded for all of its instances.
        License = license;
        HardwareDecoderBlacklist = [];
        HardwareDecoderFormatBlacklist = new Dictionary<MediaAccelerator, HashSet<PixelFormat>>();
    }

    /// <inheritdoc/>
    public IMediaDecoderInstance CreateInstance(IClip clip)
    {
        return new VideoDecoderInstance(this, clip, License);
    }

    /// <inheritdoc/>
    public bool SupportsCodecContainer(Codec codec, Container container)
    {
        // Unknown containers read as an empty codec list and report unsupported.
        return SupportedContainerCodecs.GetValueOrDefault(container, [])?.Contains(codec)
            ?? false;
    }

    /// <inheritdoc/>
    public MediaAccelerator BestHardwareDecoder(Core.IO.Image.Metadata metadata)
    {
        // Software decoding is the default; it is replaced with a single platform accelerator
        // where one applies, so the list holds at most one entry.
        IList<MediaAccelerator>? hardwareDecoders = [MediaAccelerator.Ffmpeg];
        
        // Determine the best hardware accelerator for the platform
        if (OperatingSystem.IsWindows())
        {
            // AMF doesn't support decoding ProRes: https://github.com/FFmpeg/FFmpeg/blob/master/libavcodec/amfdec.c
            if (!metadata.Codec.IsProRes())
            {
                // Ffmpeg is dropped from the list here, so if AMF is later blacklisted the list
                // empties and the final fallback supplies Ffmpeg.
                hardwareDecoders = [MediaAccelerator.Amf];
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            hardwareDecoders = [MediaAccelerator.VideoToolbox];
        }

        // Remove any blacklisted hardware decoders
        foreach (var blacklisted in HardwareDecoderBlacklist)
        {
            // Ffmpeg can be removed as well if it was blacklisted; the final fallback still
            // returns it.
            hardwareDecoders.Remove(blacklisted);
        }

        // Remove any blacklisted pixel formats
        foreach (var pixelFormatBlacklist in HardwareDecoderFormatBlacklist)
        {
            // Excludes an accelerator only for clips whose codec format failed on it before, e.g.
            // VideoToolbox stays usable for other formats.
            if (pixelFormatBlacklist.Value.Contains(metadata.CodecFormat))
            {
                hardwareDecoders.Remove(pixelFormatBlacklist.Key);
            }
        }

        // An empty list always resolves to software decoding, so the prepare loop in the instance
        // terminates.
        return hardwareDecoders.Count > 0
            ? hardwareDecoders[0]
            : MediaAccelerator.Ffmpeg;
    }

    /// <inheritdoc/>
    public void BlacklistHardwareDecoder(MediaAccelerator mediaAccelerator)
    {
        Trace.WriteLine($"Blacklisting hardware decoder: {mediaAccelerator}");
        // HashSet makes repeated blacklisting of the same accelerator harmless.
        HardwareDecoderBlacklist.Add(mediaAccelerator);
    }

    /// <inheritdoc/>
    public void BlacklistHardwareDecoderFormat(MediaAccelerator mediaAccelerator, PixelFormat pixelFormat)
    {
        Trace.WriteLine($"Blacklisting pixel format: {pixelFormat} for hardware decoder: {mediaAccelerator}");
        // The per-accelerator set is created on first use so Add never hits a missing key.
        if (!HardwareDecoderFormatBlacklist.ContainsKey(mediaAccelerator))
        {
            HardwareDecoderFormatBlacklist[mediaAccelerator] = [];
        }
        HardwareDecoderFormatBlacklist[mediaAccelerator].Add(pixelFormat);
    }
}
