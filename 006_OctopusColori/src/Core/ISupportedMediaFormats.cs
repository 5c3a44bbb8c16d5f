namespace Octopus.Colori.Core
{
    /// <summary>
    /// Marks a supported format as a still image one.
    /// </summary>
    public interface ISupportedImageFormat : ISupportedFormat
    {
    }

    /// <summary>
    /// Marks a supported format as a video (or audio) one.
    /// </summary>
    public interface ISupportedVideoFormat : ISupportedFormat
    {
    }
}
