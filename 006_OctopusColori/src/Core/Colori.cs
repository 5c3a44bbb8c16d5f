namespace Octopus.Colori.Core;

/// <summary>
/// Predefined codecs.
/// </summary>
public static class Codecs
{
    public static Codec[] ProRes => [Codec.ProRes422Proxy, Codec.ProRes422LT, Codec.ProRes422, Codec.ProRes422HQ, Codec.ProRes4444, Codec.ProRes4444XQ];
}

/// <summary>
/// Definition of media container.
/// </summary>
public static class Containers
{
    /// <summary>
    /// Builds a new dictionary on every access; keys are extensions without the dot, in lower case.
    /// </summary>
    public static Dictionary<string, Container> Extensions => new()
    {
        {"dng", Container.Dng},
        {"mov", Container.Mov},
        {"mp4", Container.Mp4},
        {"m4v", Container.M4v},
        {"mxf", Container.Mxf},
        {"png", Container.Png},
        {"jpeg", Container.Jpeg},
        {"jpg", Container.Jpeg},
        {"bmp", Container.Bmp},
        {"gif", Container.Gif},
        {"tiff", Container.Tiff},
        {"tif", Container.Tiff},
        {"heif", Container.Heif},
        {"heic", Container.Heif},
        {"webp", Container.WebP},
        {"wav", Container.Wav},
    };

    /// <summary>
    /// File container corresponding to the specified, complete file name extension {dot included!).
    /// </summary>
    /// <param name="extensionWithDot">Filename extension, including the dot.</param>
    public static Container? ForExtension(string extensionWithDot)
    {
        // Matches through each container's own extension list, not the dictionary keys; the first
        // match wins, and Jpeg, Tiff and Heif appear twice. Returns null when nothing matches.
        foreach (var pair in Extensions)
        {
            if (pair.Value.Extension(true).Any(extension => string.Equals(extension, extensionWithDot, StringComparison.OrdinalIgnoreCase)))
            {
                return pair.Value;
            }
        }
        return null;
    }
}
