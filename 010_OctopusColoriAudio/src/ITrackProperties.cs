/*
 * Read-only description of a track: channels, bit depth, rate, stream index, format and frame
 * length.
 */
namespace Octopus.Colori.Audio;

public interface ITrackProperties
{
    #region Properties (6)

    int ChannelCount { get; }

    int BitDepth { get; }

    int SampleRate { get; }

    int StreamIndex { get; }

    SampleFormat Format { get; }

    ulong DurationFrames { get; }

    #endregion Properties
}
