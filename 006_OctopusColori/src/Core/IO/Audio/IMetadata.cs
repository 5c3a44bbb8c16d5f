/*
 * Describes an audio stream's sample rate, channel count and codec as read-only properties.
 */
using Octopus.Colori.Audio;
using Octopus.Colori.Core.Maths.Color;
using OpenTK.Mathematics;
using Path = System.IO.Path;

namespace Octopus.Colori.Core.IO.Audio
{
    public interface IMetadata
    {
        int SampleRate { get; }
        int ChannelCount { get; }
        Codec AudioCodec { get; }
    }
}
