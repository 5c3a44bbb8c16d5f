/*
 * Mutable struct that holds the same six values as ITrackProperties and can be filled from any
 * implementation.
 */
namespace Octopus.Colori.Audio;

/// <summary>
/// Being a struct, each assignment makes a copy, so changing one copy leaves the others unchanged.
/// </summary>
public struct TrackProperties : ITrackProperties
{
    #region Methods (1)

    /// <summary>
    /// Copies each property from the source; a null argument throws when the first property is
    /// read.
    /// </summary>
    public static TrackProperties From(ITrackProperties properties)
    {
        return new TrackProperties
        {
            ChannelCount = properties.ChannelCount,
            BitDepth = properties.BitDepth,
            SampleRate = properties.SampleRate,
            StreamIndex = properties.StreamIndex,
            Format = properties.Format,
            DurationFrames = properties.DurationFrames
        };
    }

    #endregion Methods

    #region Properties (6)

    public int ChannelCount { get; set; }

    public int BitDepth { get; set; }

    public int SampleRate { get; set; }

    public int StreamIndex { get; set; }

    public SampleFormat Format { get; set; }

    public ulong DurationFrames { get; set; }
    #endregion Properties
}
