/*
 * Maps each Resize option to a display label and to the pixel size the image publisher hands its
 * encoder, with ScaleToWidth and ScaleToHeight taking an optional user value.
 */
using System;
using OpenTK.Mathematics;
using Octopus.Colori.Core.Maths;

namespace Octopus.Colori.Core.Publish;

public static class Extensions
{
    public static string Label(this Resize resize)
    {
        return resize switch
        {
            Resize.None => "None",
            Resize.To4K => "To 4K",
            Resize.ToUHD => "To UHD",
            Resize.ToHD => "To HD",
            Resize.ScaleToWidth => "Scale to Width",
            Resize.ScaleToHeight => "Scale to Height",
            _ => throw new ArgumentOutOfRangeException(nameof(resize), resize, null)
        };
    }
    public static Vector2i Apply(this Resize resize, Vector2i originalSize, int? newWidth = null,
        int? newHeight = null)
    {
        // The fixed presets set a target width only. A missing newWidth or newHeight falls back to
        // 3840 or 2160, so ScaleToWidth with no width gives the same result as ToUHD.
        return resize switch
        {
            Resize.None => originalSize,
            Resize.To4K => originalSize.ScaleToWidth(4096),
            Resize.ToUHD => originalSize.ScaleToWidth(3840),
            Resize.ToHD => originalSize.ScaleToWidth(1920),
            Resize.ScaleToWidth => originalSize.ScaleToWidth(newWidth ?? 3840),
            Resize.ScaleToHeight => originalSize.ScaleToHeight(newHeight ?? 2160),
            _ => throw new ArgumentOutOfRangeException()
        };
    }    
}
