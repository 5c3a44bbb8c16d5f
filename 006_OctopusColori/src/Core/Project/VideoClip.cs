using System.ComponentModel;

using Octopus.Colori.Correction;
using Octopus.Colori.Core.IO.Video;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Publish;
using Octopus.Colori.GPU.Compute;

using IAudioContext = Octopus.Colori.Audio.IContext;

namespace Octopus.Colori.Core.Project;

/// <summary>
/// [Situation:] A video file needs to be represented, we invented clips because "Media" was already taken! :D.
/// [Change:] VideoClip was introduced.
/// [Situation:] Clips could only be created from file data.
/// [Change:] VideoClip(SerializableMediaClip) was introduced.
/// [Situation:] Item validation needed to test library support.
/// [Change:] VideoClip.Validate(License) was introduced.
/// [Situation:] Item metadata needed to access the details.
/// [Change:] VideoClip.ReadMetadata(License) was introduced.
/// [Situation:] IVideoClip becoming abstract base class.
/// [Change:] Clip became abstract base class.
/// [Situation:] A playback could be started from the clip.
/// [Change:] VideoClip.CreatePlayback() was introduced.
/// [Situation:] A publish process could be started from the clip.
/// [Change:] VideoClip.CreatePublisher() was introduced.
/// [Situation:] Retimed clips were being introduced.
/// [Change:] VideoClip.PlaybackRate was introduced.
/// </summary>
public class VideoClip : Clip, IVideoClip
{
    public Essence Essence => Essence.Video;

    Rational? playbackRate = null;

    public Rational? PlaybackRate
    {
        get => playbackRate;
        set
        {
            // Raises the events only on a real change, so setting the same rate twice is silent.
            if (playbackRate != value)
            {
                playbackRate = value;
                PlaybackRateChanged?.Invoke(this, this);
                InvokePropertyChanged(nameof(PlaybackRate));
            }
        }
    }
    public event EventHandler<IVideoClip>? PlaybackRateChanged;

    public VideoClip(ILicense license, string diskPath) : base(license, diskPath) { }
    public VideoClip(ILicense license, SerializableVideoClip serializable) : base(license, serializable)
    {
        // Goes through the setter, so PlaybackRateChanged fires here if the stored rate is not
        // null.
        PlaybackRate = serializable.PlaybackRate;
    }

    /// <summary>
    /// Runs once: after a supported codec is found Valid is set and later calls return at once.
    /// </summary>
    public new Error Validate(ILicense license)
    {
        if (Valid) return Error.None;
        if (!System.IO.File.Exists(DiskPath)) return Error.BadPath;

        try
        {
            // The container is chosen by file extension; an unknown extension is unsupported.
            var container = Containers.ForExtension(Path.GetExtension(DiskPath));
            if (container == null) return Error.UnsupportedFormat;
            var creator = license.ReaderFactory(container.Value, MediaStream.Video);
            if (creator == null) return Error.UnsupportedFormat;
            var reader = creator(DiskPath);
            if (reader.Error.IsError()) return reader.Error;
            // The reader is disposed at the end of the try, on every return path.
            using var clipReader = reader.Value!;
            if (!clipReader.Valid) return Error.BadFile;
            var videoReader = clipReader as IVideoReader;
            if (videoReader!.CodecFormat == PixelFormat.Unknown) return Error.UnsupportedFormat;

            // Only these codecs are accepted; any other codec leaves Valid false and the container
            // unchanged.
            switch (videoReader.Codec)
            {
                case Codec.DNxHD:
                case Codec.DNxHR:
                case Codec.ProRes:
                case Codec.Cineform:
                case Codec.Theora:
                case Codec.VP8:
                case Codec.VP9:
                case Codec.AV1:
                    // Keeps the container reported by the reader for later metadata reads.
                    Container = clipReader.Container;
                    Valid = true;
                    return Error.None;
                default:
                    return Error.UnsupportedFormat;
            }
        }
        catch
        {
            return Error.BadFile;
        }
    }

    /// <summary>
    /// Metadata is read once and cached; the frame argument is not used.
    /// </summary>
    public new Error ReadMetadata(ILicense license, uint? frame = null)
    {
        if (Metadata != null) return Error.None;
        // Needs Validate first, because it relies on the container set there.
        if (!Valid) return Error.ClipNotValidated;

        try
        {
            var creator = license.ReaderFactory(Container, MediaStream.Video);
            if (creator == null) return Error.UnsupportedFormat;

            var reader = creator(DiskPath);
            if (reader.Error.IsError()) return reader.Error;
            using var clipReader = reader.Value!;
            if (!clipReader.Valid) return Error.BadFile;

            var videoReader = (clipReader as IVideoReader)!;
            Metadata = new Metadata(videoReader);

            return Error.None;
        }
        catch
        {
            return Error.BadFile;
        }
    }

    public IPlayback CreatePlayback(IContext computeContext, IAudioContext audioContext, SynchronizationContext presentationContext)
    {
        return new VideoPlayback(computeContext, audioContext, presentationContext);
    }

    public override IItemPublisher CreatePublisher()
    {
        return new VideoPublisher(this);
    }

    public IReadOnlyCollection<SerializableItem> Serialize(string path)
    {
        return [new SerializableVideoClip(path, this)];
    }
}
