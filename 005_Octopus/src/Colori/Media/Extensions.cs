/*
 * Maps SkiaSharp color types, encoded image formats and encoded origins onto the core pixel
 * format, codec and GPU orientation enums with switch expressions.
 */
using SkiaSharp;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Playback;

namespace Octopus.Colori.Media;

/// <summary>
/// Conversions between SkiaSharp types and the core media types; any value without a mapping
/// becomes Unknown.
/// </summary>
public static class Extensions
{
    /// <summary>
    /// Keep this in step with ToSKColorType: the Bgra8888 mapping must round-trip through
    /// BGRA8.
    /// </summary>
    public static PixelFormat PixelFormat(this SKColorType colorType) =>
        colorType switch
        {
            SKColorType.Bgra8888 => Core.PixelFormat.BGRA8,
            SKColorType.Rgba8888 => Core.PixelFormat.RGBA8,
            SKColorType.Rgba16161616 => Core.PixelFormat.RGBA16,
            _ => Core.PixelFormat.Unknown
        };
    
    /// <summary>
    /// forceOpaque changes only RGBA8, which becomes Rgb888x; PixelFormat() maps Rgb888x back to
    /// Unknown, not RGBA8. BGRA8 and RGBA16 ignore the flag.
    /// </summary>
    public static SKColorType ToSKColorType(this PixelFormat pixelFormat, bool forceOpaque = false) =>
        pixelFormat switch
        {
            Core.PixelFormat.BGRA8 => SKColorType.Bgra8888,
            Core.PixelFormat.RGBA8 => forceOpaque ? SKColorType.Rgb888x : SKColorType.Rgba8888,
            Core.PixelFormat.RGBA16 => SKColorType.Rgba16161616,
            _ => SKColorType.Unknown
        };

    /// <summary>
    /// Any encoded format outside these five gives Codec.Unknown.
    /// </summary>
    public static Codec Codec(this SKEncodedImageFormat imageFormat) =>
        imageFormat switch
        {
            SKEncodedImageFormat.Bmp => Core.Codec.Bmp,
            SKEncodedImageFormat.Gif => Core.Codec.Gif,
            SKEncodedImageFormat.Jpeg => Core.Codec.Jpeg,
            SKEncodedImageFormat.Png => Core.Codec.Png,
            SKEncodedImageFormat.Webp => Core.Codec.WebP,
            _ => Core.Codec.Unknown
        };

    /// <summary>
    /// Turns an encoded origin, which follows the EXIF orientation values, into a GPU orientation.
    /// For example, BottomRight (an image stored upside down) becomes Rotated180, and any value
    /// outside the eight named origins becomes Unknown.
    /// </summary>
    public static GPU.Orientation ToOrientation(this SKEncodedOrigin origin)
    {
        return origin switch
        {
            SKEncodedOrigin.TopLeft => GPU.Orientation.Normal,
            SKEncodedOrigin.BottomLeft => GPU.Orientation.MirroredVerticalFlip,
            SKEncodedOrigin.BottomRight => GPU.Orientation.Rotated180,
            SKEncodedOrigin.TopRight => GPU.Orientation.MirroredHorizontalFlip,
            SKEncodedOrigin.LeftTop => GPU.Orientation.MirroredRotated90,
            SKEncodedOrigin.RightTop => GPU.Orientation.Rotated270,
            SKEncodedOrigin.RightBottom => GPU.Orientation.MirroredRotated270,
            SKEncodedOrigin.LeftBottom => GPU.Orientation.Rotated90,
            _ => GPU.Orientation.Unknown
        };
    }
}
