using Octopus.Colori.Core;

namespace Octopus.Colori.Media;

public sealed partial class VideoDecoder
{
    /// <summary>
    /// Gets the mapping of supported containers to video codecs.
    /// </summary>
    public static Dictionary<Container, Codec[]> SupportedContainerCodecs => new()
    {
        { Container.Mov, [Codec.H264, Codec.H265, ..Codecs.ProRes] },
        { Container.Mp4, [Codec.H264, Codec.H265, ..Codecs.ProRes] },
        { Container.M4v, [Codec.H264, Codec.H265, ..Codecs.ProRes] },
    };
}
