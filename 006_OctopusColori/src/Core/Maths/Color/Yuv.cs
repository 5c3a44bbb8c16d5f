/*
 * Converts normalized YUV triples to RGB with BT.709 coefficients, and maps integer YUV code
 * values into the 0–1 range for a pixel format and gamma space.
 */
using Octopus.Colori.Correction;
using OpenTK.Mathematics;

namespace Octopus.Colori.Core.Maths.Color;

public static class Yuv
{
    public static Vector3 ToRgb(in Vector3 yuv)
    {
        // Chroma is centred on 0.5, so (0.5, 0.5, 0.5) gives grey (0.5, 0.5, 0.5).
        float
            y = yuv.X,
            u = yuv.Y - 0.5f,
            v = yuv.Z - 0.5f;

        float
            r = y + 1.5748f * v,
            g = y - 0.1873f * u - 0.4681f * v,
            b = y + 1.8556f * u;

        return new Vector3(r, g, b);
    }

    public static Color4 ToRgbx(in Vector3 yuv)
    {
        var rgb = ToRgb(in yuv);
        // Alpha is set to 0.
        return new Color4(rgb.X, rgb.Y, rgb.Z, 0);
    }

    public static Vector3 Normalize(this PixelFormat pixelFormat, in Vector3i yuv, GammaSpace gammaSpace)
    {
        var (vmin, vmax) = pixelFormat.LumaMinMax(gammaSpace);
        var (cmin, cmax) = pixelFormat.ChromaMinMax(gammaSpace);
        // The minimum is subtracted in integers, then the result is divided in float by the range.
        // If LumaMinMax gives (64, 940), a luma of 502 becomes 438 / 876 = 0.5.
        return (Vector3) (yuv - new Vector3i(vmin, cmin, cmin)) / new Vector3(
            (float) (vmax - vmin),
            (float) (cmax - cmin),
            (float) (cmax - cmin)
        );
    }
}
