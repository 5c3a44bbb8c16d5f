/*
 * Defines the enumerations for media description: codecs, chroma layouts, containers, essence
 * kinds and HEVC profiles. Several codec and container members are aliases that share a value with
 * another member, so they compare equal to it.
 */
namespace Octopus.Colori.Core
{
    public enum Codec
    {
        /// <summary>
        /// Invalid is the first member and so has value 0, which makes it the default of an
        /// uninitialised Codec.
        /// </summary>
        Invalid,
        Unknown,
        Unset,

        Dng,
        Png,
        Jpeg,
        Bmp,
        Gif,
        Tiff,
        Heic,
        WebP,

        H264,
        H265,
        ProRes422Proxy,
        ProRes422LT,
        ProRes422,
        ProRes422HQ,
        ProRes4444,
        ProRes4444XQ,
        ProResRAW,
        ProResRAWHQ,
        TicoRAW,

        LPCM,
        AAC,

        NDI,
        DNxHD,
        DNxHR,
        Cineform,
        Theora,
        VP8,
        VP9,
        AV1,

        /// <summary>
        /// The aliases share values. For example, Codec.ProRes equals Codec.ProRes422, and a name
        /// produced by ToString may be either spelling.
        /// </summary>
        PNG = Png,
        ProRes = ProRes422,
        /// <summary>
        /// In a publish configuration Unknown keeps the source codec and Unset writes no stream.
        /// </summary>
        MatchSource = Unknown,
        Match = Unknown,
        None = Unset,
    }

    public enum ChromaFormat
    {
        Unknown,
        Unset,
        YUV420,
        YUV422,
        YUV444,
        RGB444,
    }

    public enum Container
    {
        Unknown,
        Unset,
        Timeline,

        Dng,
        Png,
        Jpeg,
        Bmp,
        Gif,
        Tiff,
        Heif,
        WebP,

        Mov,
        Mp4,
        M4v,
        Mxf,
        Wav,

        /// <summary>
        /// QuickTime and Mov are the same value.
        /// </summary>
        QuickTime = Mov,
    }

    public enum Essence
    {
        Timeline,
        Still,
        Sequence,
        Video,
    }

    public enum HevcProfile
    {
        Main,
        Main10,
        Main42210,
    }
}
