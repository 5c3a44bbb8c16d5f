/*
 * Collects a video's properties from an IVideoReader, on top of what the base image metadata
 * constructor reads from the same reader. It adds frame rate, start timecode, frame count and
 * audio stream details, and builds a tooltip from them.
 */
using OpenTK.Mathematics;
using Octopus.Colori.Core.IO.Image;
using Octopus.Colori.Core.IO.Audio;
using Octopus.Colori.Core.Maths;

namespace Octopus.Colori.Core.IO.Video;

public class Metadata : Image.Metadata, IMetadata, Audio.IMetadata
{
    public Rational Framerate { get; protected set; }
    public Timecode? StartTimecode { get; protected set; }

    // Number of frames in the video duration.
    public ulong DurationFrames { get; }

    public bool HasAudio { get; protected set; }
    public int SampleRate { get; private set; }
    public int ChannelCount { get; private set; }
    public Codec AudioCodec { get; private set; }

    /// <summary>
    /// Duration is shown by turning the frame count into a Timecode at Framerate; Codec is the base
    /// class's codec, not AudioCodec.
    /// </summary>
    public override string ToolTip =>
        Dimensions.ToResolutionString() +
        "  ·  " +
        $"{Framerate.ToString(true)} fps" +
        "  ·  " +
        new Timecode(DurationFrames, Framerate).PrettyPrint(false) + 
        "\n" +
        Codec.CodecDescription(); 
    
    public Metadata(IVideoReader reader) : base(reader)
    {
        // Title is set to empty after the base constructor has run.
        Title = "";
        Framerate = reader.Framerate;
        StartTimecode = reader.StartTimecode;
        DurationFrames = reader.DurationFrames;
        HasAudio = reader.HasAudio;
        SampleRate = reader.AudioSampleRate;
        ChannelCount = reader.AudioChannels;
        AudioCodec = reader.AudioCodec;
    }
}
