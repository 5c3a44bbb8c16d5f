/*
 * Maps camera gamma curves and gamuts to conversion matrices, LUTs and display text. FromXYZ picks
 * a 3×3 matrix from XYZ into a gamut for a D65 or a D50 white point. FromRec709 builds on it by
 * combining a Rec.709-to-XYZ matrix with that result. For a given GammaSpace, ColorSpaceForGamma
 * gives its gamut and LutForGamma its LUT, whose Resource gives a .cube file name; the Label
 * methods only produce text. The methods share no state and can be called in any order.
 */
using Octopus.Colori.Core.Maths.Color;
using OpenTK.Mathematics;

namespace Octopus.Colori.Correction;

public static class Extensions
{
    /// <summary>
    /// Any white point other than D65 takes the D50 matrix. Gamuts without their own case,
    /// including ColorSpace.Unknown, fall to the default arm and get the Rec.709 matrices rather
    /// than an exception.
    /// </summary>
    public static Matrix3 FromXYZ(this ColorSpace colorSpace, Octopus.Colori.Core.Maths.Color.WhitePoint whitePoint = Core.Maths.Color.WhitePoint.D65)
    {
        return colorSpace switch
        {
            ColorSpace.Rec709 => whitePoint == Core.Maths.Color.WhitePoint.D65 ? Matrix.XYZToRec709D65() : Matrix.XYZToRec709D50(),
            ColorSpace.Rec2020 => whitePoint == Core.Maths.Color.WhitePoint.D65 ? Matrix.XYZToRec2020D65() : Matrix.XYZToRec2020D50(),
            ColorSpace.AlexaWideGamut => whitePoint == Core.Maths.Color.WhitePoint.D65 ? Matrix.XYZtoAlexaWideGamutD65() : Matrix.XYZtoAlexaWideGamutD50(),
            ColorSpace.RedWideGamut => whitePoint == Core.Maths.Color.WhitePoint.D65 ? Matrix.XYZtoRedWideGamutD65() : Matrix.XYZtoRedWideGamutD50(),
            ColorSpace.BlackmagicWideGamut => whitePoint == Core.Maths.Color.WhitePoint.D65 ? Matrix.XYZtoBlackmagicWideGamutD65() : Matrix.XYZtoBlackmagicWideGamutD50(),
            ColorSpace.SonySGamut3Cine => whitePoint == Core.Maths.Color.WhitePoint.D65 ? Matrix.XYZtoSonySGamut3CineD65() : Matrix.XYZtoSonySGamut3CineD50(),
            ColorSpace.CanonCinemaGamut => whitePoint == Core.Maths.Color.WhitePoint.D65 ? Matrix.XYZtoCanonCinemaGamutD65() : Matrix.XYZtoCanonCinemaGamutD50(),
            ColorSpace.DJIDGamut => whitePoint == Core.Maths.Color.WhitePoint.D65 ? Matrix.XYZtoDJIDGamutD65() : Matrix.XYZtoDJIDGamutD50(),
            ColorSpace.PanasonicVGamut => whitePoint == Core.Maths.Color.WhitePoint.D65 ? Matrix.XYZtoPanasonicVGamutD65() : Matrix.XYZtoPanasonicVGamutD50(),
            ColorSpace.ACESAp1 => whitePoint == Core.Maths.Color.WhitePoint.D65 ? Matrix.XYZtoACESAp1D65() : Matrix.XYZtoACESAp1D50(),
            ColorSpace.BlackmagicFilmGen1 => whitePoint == Core.Maths.Color.WhitePoint.D65 ? Matrix.XYZtoBlackmagicFilmGen1D65() : Matrix.XYZtoBlackmagicFilmGen1D50(),
            ColorSpace.P3 => whitePoint == Core.Maths.Color.WhitePoint.D65 ? Matrix.XYZtoP3D65() : Matrix.XYZtoP3D50(),
            _ => whitePoint == Core.Maths.Color.WhitePoint.D65 ? Matrix.XYZToRec709D65() : Matrix.XYZToRec709D50()
        };
    }

    public static Matrix3 FromRec709(this ColorSpace colorSpace, Octopus.Colori.Core.Maths.Color.WhitePoint whitePoint = Core.Maths.Color.WhitePoint.D65)
    {
        // Rec.709 and the enum's zero value need no conversion, so the identity is returned for
        // either white point and no matrices are looked up.
        if (colorSpace == ColorSpace.Rec709 || colorSpace == 0)
        {
            return Matrix3.Identity;
        }

        // Both matrices come from the one whitePoint argument, so the source-to-XYZ step and the
        // XYZ-to-target step use the same white point.
        var rec709ToXYZ = whitePoint == Core.Maths.Color.WhitePoint.D65 ? Matrix.Rec709D65toXYZ() : Matrix.Rec709D50toXYZ();
        var xyzToSpace = colorSpace.FromXYZ(whitePoint);
        // Matrix multiplication is not commutative, so swapping the operands gives a different
        // matrix in general; this one product is what takes Rec.709 to the target gamut.
        return xyzToSpace * rec709ToXYZ;
    }

    /// <summary>
    /// A value without a case, such as one cast from an out-of-range integer, yields an empty
    /// string, not null.
    /// </summary>
    public static string Label(this GammaSpace gammaSpace)
    {
        return gammaSpace switch
        {
            GammaSpace.Unknown => "Unknown",
            GammaSpace.Rec709 => "Rec.709",
            GammaSpace.Rec2020HLG => "Rec.2020 HLG",
            GammaSpace.sRGB => "sRGB",
            GammaSpace.LogC3 => "ARRI LogC3",
            GammaSpace.Log3G10 => "RED Log3G10",
            GammaSpace.FilmGen5 => "Blackmagic Film Gen. 5",
            GammaSpace.SLog3 => "Sony S-Log3",
            GammaSpace.CLog2 => "Canon Log 2",
            GammaSpace.DLog => "DJI D-Log",
            GammaSpace.VLog => "Panasonic V-Log",
            GammaSpace.NLog => "Nikon N-Log",
            GammaSpace.ACEScct => "ACEScct",
            GammaSpace.FilmGen1 => "Blackmagic Film Gen. 1",
            _ => "",
        };
    }

    /// <summary>
    /// Several curves share a gamut: Rec709 and sRGB both give Rec709, and Rec2020HLG and NLog both
    /// give Rec2020. Unknown and any unlisted value give ColorSpace.Unknown, which FromXYZ then
    /// treats like Rec709.
    /// </summary>
    public static ColorSpace ColorSpaceForGamma(this GammaSpace gammaSpace)
    {
        return gammaSpace switch
        {
            GammaSpace.Rec709 or GammaSpace.sRGB => ColorSpace.Rec709,
            GammaSpace.Rec2020HLG => ColorSpace.Rec2020,
            GammaSpace.LogC3 => ColorSpace.AlexaWideGamut,
            GammaSpace.Log3G10 => ColorSpace.RedWideGamut,
            GammaSpace.FilmGen1 => ColorSpace.BlackmagicFilmGen1,
            GammaSpace.FilmGen5 => ColorSpace.BlackmagicWideGamut,
            GammaSpace.SLog3 => ColorSpace.SonySGamut3Cine,
            GammaSpace.CLog2 => ColorSpace.CanonCinemaGamut,
            GammaSpace.DLog => ColorSpace.DJIDGamut,
            GammaSpace.VLog => ColorSpace.PanasonicVGamut,
            GammaSpace.NLog => ColorSpace.Rec2020,
            GammaSpace.ACEScct => ColorSpace.ACESAp1,
            _ => ColorSpace.Unknown
        };
    }

    /// <summary>
    /// Rec709, sRGB, Rec2020HLG and Unknown give Lut.None. No gamma maps to AppleLogto709 or
    /// Custom, so this method never returns either.
    /// </summary>
    public static Lut LutForGamma(this GammaSpace gammaSpace)
    {
        return gammaSpace switch
        {
            GammaSpace.LogC3 => Lut.LogC3to709,
            GammaSpace.Log3G10 => Lut.Log3G10to709,
            GammaSpace.FilmGen5 => Lut.FilmGen5to709,
            GammaSpace.SLog3 => Lut.SLog3to709,
            GammaSpace.CLog2 => Lut.CLog2to709,
            GammaSpace.DLog => Lut.DLogto709,
            GammaSpace.VLog => Lut.VLogto709,
            GammaSpace.NLog => Lut.NLogto709,
            GammaSpace.ACEScct => Lut.ACESto709,
            GammaSpace.FilmGen1 => Lut.FilmGen1to709,
            _ => Lut.None
        };
    }

    /// <summary>
    /// This depends on the numeric order of GammaSpace. A curve counts as log only if its value
    /// lies between LogC3 and ACEScct inclusive, or it is FilmGen1, so adding or reordering members
    /// changes the result.
    /// </summary>
    public static bool IsLog(this GammaSpace gammaSpace)
    {
        return gammaSpace is >= GammaSpace.LogC3 and <= GammaSpace.ACEScct or GammaSpace.FilmGen1;
    }

    /// <summary>
    /// Unknown counts as full range here. Rec709, Rec2020HLG, LogC3, DLog, VLog, NLog, ACEScct and
    /// any unlisted value fall to default and return false.
    /// </summary>
    public static bool IsFullRange(this GammaSpace gammaSpace)
    {
        switch (gammaSpace)
        {
            // The stacked case labels share one body, so adding a curve to this list is enough to
            // mark it full range.
            case GammaSpace.Unknown:
            case GammaSpace.sRGB:
            case GammaSpace.Log3G10:
            case GammaSpace.FilmGen5:
            case GammaSpace.SLog3:
            case GammaSpace.CLog2:
            case GammaSpace.FilmGen1:
            {
                return true;
            }
            default:
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Unlisted values give an empty string. These names differ from the ones in Label, so a new
    /// LUT needs a case in both switches.
    /// </summary>
    public static string ShortLabel(this Lut lut)
    {
        return lut switch
        {
            Lut.None => "None",
            Lut.AppleLogto709 => "Apple to Rec. 709",
            Lut.LogC3to709 => "LogC3 to Rec. 709",
            Lut.Log3G10to709 => "Log3G10 to Rec. 709",
            Lut.FilmGen1to709 => "BMD Film Gen. 1 to Rec. 709",
            Lut.FilmGen5to709 => "BMD Film Gen. 5 to Rec. 709",
            Lut.SLog3to709 => "S-Log3 to Rec. 709",
            Lut.CLog2to709 => "C-Log2 to Rec. 709",
            Lut.DLogto709 => "D-Log to Rec. 709",
            Lut.VLogto709 => "V-Log to Rec. 709",
            Lut.NLogto709 => "N-Log to Rec. 709",
            Lut.ACESto709 => "ACEScct to Rec. 709",
            Lut.Custom => "Custom LUT",
            _ => ""
        };
    }

    /// <summary>
    /// Covers the same LUT values as ShortLabel with longer names; for example, Custom reads
    /// "Custom" here but "Custom LUT" there.
    /// </summary>
    public static string Label(this Lut lut)
    {
        return lut switch
        {
            Lut.None => "None",
            Lut.LogC3to709 => "ARRI LogC3 to Rec.709",
            Lut.AppleLogto709 => "Apple Log to Rec. 709",
            Lut.Log3G10to709 => "RED Log3G10 to Rec.709",
            Lut.FilmGen1to709 => "Blackmagic Cinema Camera Film to Rec. 709 v2",
            Lut.FilmGen5to709 => "Blackmagic Film Gen. 5 to Rec. 709",
            Lut.SLog3to709 => "Sony S-Log3 (S-Gamut3.Cine) to Rec. 709",
            Lut.CLog2to709 => "Canon Log 2 to Rec. 709",
            Lut.DLogto709 => "DJI D-Log to Rec. 709",
            Lut.VLogto709 => "Panasonic V-Log to Rec. 709",
            Lut.NLogto709 => "Nikon N-Log to Rec. 709",
            Lut.ACESto709 => "ACEScct (AP1) to Rec. 709",
            Lut.Custom => "Custom",
            _ => ""
        };
    }

    /// <summary>
    /// None, Custom and any unlisted value give null, so callers must check for null before using
    /// the name. The names are returned exactly as written, spaces included.
    /// </summary>
    public static string? Resource(this Lut lut)
    {
        return lut switch
        {
            Lut.LogC3to709 => "ARRI_LogC2Video_709_adobe3d_33.cube",
            Lut.AppleLogto709 => "AppleLogToRec709-v1.0.cube",
            Lut.Log3G10to709 => "RWG_Log3G10 to REC709_BT1886 with LOW_CONTRAST and R_3_Soft size_33 v1.13.cube",
            Lut.FilmGen1to709 => "Blackmagic Cinema Camera Film to Rec709 v2.cube",
            Lut.FilmGen5to709 => "Blackmagic Gen 5 Film to Video.cube",
            Lut.SLog3to709 => "SGamut3CineSLog3_To_LC-709.cube",
            Lut.CLog2to709 => "CinemaGamut_CanonLog2-to-CMT709_33_Ver.1.0.cube",
            Lut.DLogto709 => "DJI Mavic 3 D-Log to Rec.709 V1.cube",
            Lut.VLogto709 => "VLog_to_V709_forV35_ver100.cube",
            Lut.NLogto709 => "N-Log_BT2020_to_REC709_BT1886_size_33.cube",
            Lut.ACESto709 => "ACEScct_AP1_to_Rec709.cube",
            _ => null
        };
    }
}
