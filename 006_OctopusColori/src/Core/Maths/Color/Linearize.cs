/*
 * Converts encoded RGB vectors to linear values, with one static method per transfer curve, and
 * treats the X, Y and Z channels independently. Each method computes both segments of its
 * piecewise curve for the whole vector. It then picks one segment per channel by comparing the
 * encoded input with a threshold, so a NaN or extreme value from the unused segment is dropped.
 * The methods hold no state and do not call one another. Only the HLG method clamps its output;
 * the others apply the selected segment to any input, including values below 0 or above 1.
 */
namespace Octopus.Colori.Core.Maths.Color;

using OpenTK.Mathematics;

/// <summary>
///     將各種編碼曲線的色彩向量轉為線性值。
/// </summary>
public static class Linearize
{
    /// <summary>
    ///     Rec.709 → 線性 Rec.709。
    /// </summary>
    /// <param name="gammaRgb">介於 0 至 1.0 的 Rec.709 編碼 RGB 向量。</param>
    /// <returns>線性 RGB 向量。</returns>
    public static Vector3 From709(Vector3 gammaRgb)
    {
        float a = 1.099_296_8f;
        float b = 0.018_053_97f;
        float power = 1f / 0.45f;

        // Both segments are evaluated for every channel. Below about -0.0993 the Pow base is
        // negative and gives NaN, but such channels fall on the linear side of the threshold, so
        // that value is discarded.
        Vector3 linear = gammaRgb / 4.5f;
        Vector3 gamma = new(
            MathF.Pow((gammaRgb.X + (a - 1f)) / a, power),
            MathF.Pow((gammaRgb.Y + (a - 1f)) / a, power),
            MathF.Pow((gammaRgb.Z + (a - 1f)) / a, power));

        // The threshold b * 4.5 is about 0.0812, where both segments give about 0.01805, so the
        // curve has no jump there. An input of 0.5 takes the power segment: (0.5 + 0.0993) /
        // 1.0993 ≈ 0.545, raised to 1 / 0.45, gives about 0.260.
        return new Vector3(
            gammaRgb.X > b * 4.5f ? gamma.X : linear.X,
            gammaRgb.Y > b * 4.5f ? gamma.Y : linear.Y,
            gammaRgb.Z > b * 4.5f ? gamma.Z : linear.Z);
    }

    /// <summary>
    ///     Rec.2020 HLG 1000 nit → 線性場景光。
    /// </summary>
    /// <param name="gammaRgb">HLG 編碼的標準化訊號值。</param>
    /// <returns>線性 RGB 向量 (限制於 0 至 12)。</returns>
    public static Vector3 From2020HLG(Vector3 gammaRgb)
    {
        float a = 0.178_832_77f;
        float b = 0.28466892f;
        float c = 0.5599107f;

        // For inputs up to 0.5 this is 4x², which reaches 1 at x = 0.5. There the exponential
        // segment gives exp(-0.335) + b ≈ 0.715 + 0.285 ≈ 1, so the two segments meet.
        Vector3 lowerGamma = new(
            MathF.Pow(gammaRgb.X / 0.5f, 2f),
            MathF.Pow(gammaRgb.Y / 0.5f, 2f),
            MathF.Pow(gammaRgb.Z / 0.5f, 2f));

        Vector3 linear = new(
            MathF.Exp((gammaRgb.X - c) / a) + b,
            MathF.Exp((gammaRgb.Y - c) / a) + b,
            MathF.Exp((gammaRgb.Z - c) / a) + b);

        // The selected value is divided by 1.1088 before the clamp to 0 to 12 is applied. For
        // example, input 1 gives exp(0.4401 / 0.1788) + b ≈ 12.0, which becomes about 10.82 after
        // the division.
        return Vector3.Clamp(
            new Vector3(
                gammaRgb.X <= 0.5f ? lowerGamma.X : linear.X,
                gammaRgb.Y <= 0.5f ? lowerGamma.Y : linear.Y,
                gammaRgb.Z <= 0.5f ? lowerGamma.Z : linear.Z) / 1.1088f,
            new Vector3(0f),
            new Vector3(12f));
    }

    /// <summary>
    ///     線性化 sRGB 色彩空間。
    /// </summary>
    /// <param name="gammaRgb">以 sRGB 值表示的顏色向量。</param>
    /// <returns>線性色彩空間 (RGB) 的向量。</returns>
    public static Vector3 FromSRGB(Vector3 gammaRgb)
    {
        float a = 1.055f;
        float power = 2.4f;

        Vector3 linear = gammaRgb / 12.92f;
        Vector3 gamma = new(
            MathF.Pow((gammaRgb.X + (a - 1f)) / a, power),
            MathF.Pow((gammaRgb.Y + (a - 1f)) / a, power),
            MathF.Pow((gammaRgb.Z + (a - 1f)) / a, power));

        // At the threshold 0.04045 both segments give about 0.00313. An input of 0.5 gives (0.555
        // / 1.055)^2.4 ≈ 0.214.
        return new Vector3(
            gammaRgb.X > 0.040_45f ? gamma.X : linear.X,
            gammaRgb.Y > 0.040_45f ? gamma.Y : linear.Y,
            gammaRgb.Z > 0.040_45f ? gamma.Z : linear.Z);
    }

    /// <summary>
    ///     將 LogC3 編碼值轉為線性值。
    /// </summary>
    /// <param name="gammaRgb">LogC3 編碼的色彩向量。</param>
    /// <returns>線性色彩空間 (RGB) 的向量。</returns>
    public static Vector3 FromLogC3(Vector3 gammaRgb)
    {
        float a = 0.010_591f;
        float b = 5.555_556f;
        float c = 0.052_272f;
        float d = 0.247_19f;
        float e = 0.385_537f;
        float f = 5.367_655f;
        float g = 0.092_809f;

        Vector3 linearResolution = (gammaRgb - new Vector3(g)) / f;
        Vector3 logResolution = new(
            (MathF.Pow(10f, (gammaRgb.X - e) / d) - c) / b,
            (MathF.Pow(10f, (gammaRgb.Y - e) / d) - c) / b,
            (MathF.Pow(10f, (gammaRgb.Z - e) / d) - c) / b);

        // The cutoff (f × a) + g ≈ 0.14966 is the encoded value of linear a. There the linear
        // segment returns a ≈ 0.010591, and the log segment returns (10^(-0.9542) - c) / b ≈
        // (0.1111 - 0.0523) / 5.556, which is the same value.
        float cutoff = (f * a) + g;
        return new Vector3(
            gammaRgb.X > cutoff ? logResolution.X : linearResolution.X,
            gammaRgb.Y > cutoff ? logResolution.Y : linearResolution.Y,
            gammaRgb.Z > cutoff ? logResolution.Z : linearResolution.Z);
    }

    /// <summary>
    ///     將 Log3G10 編碼值轉為線性值。
    /// </summary>
    /// <param name="gammaRgb">Log3G10 編碼的色彩向量。</param>
    /// <returns>線性色彩空間 (RGB) 的向量。</returns>
    public static Vector3 FromLog3G10(Vector3 gammaRgb)
    {
        float a = 0.224_282f;
        float b = 155.975_33f;
        float c = 0.01f;
        float d = 15.192_7f;

        // The divisor d matches the slope of the log segment at 0, since ln 10 / (a × b) ≈ 0.06582
        // ≈ 1 / d, so negative inputs continue the curve without a kink. An input equal to a gives
        // (10 - 1) / b ≈ 0.0577 before the offset is subtracted.
        Vector3 linear = gammaRgb / d;
        Vector3 log = new(
            (MathF.Pow(10f, gammaRgb.X / a) - 1f) / b,
            (MathF.Pow(10f, gammaRgb.Y / a) - 1f) / b,
            (MathF.Pow(10f, gammaRgb.Z / a) - 1f) / b);

        // The offset c is subtracted after segment selection. Both segments are 0 at input 0, so 0
        // becomes -0.01 and negative inputs take the linear segment.
        return new Vector3(
            gammaRgb.X < 0f ? linear.X : log.X,
            gammaRgb.Y < 0f ? linear.Y : log.Y,
            gammaRgb.Z < 0f ? linear.Z : log.Z) - new Vector3(c);
    }

    /// <summary>
    ///     將 Blackmagic Film Generation 5 編碼值轉為線性值。
    /// </summary>
    /// <param name="gammaRgb">Blackmagic Film Generation 5 編碼的色彩向量。</param>
    /// <returns>線性色彩空間 (RGB) 的向量。</returns>
    public static Vector3 FromBlackmagicFilmG5(Vector3 gammaRgb)
    {
        float a = 0.086_928_76f;
        float b = 0.005_494_072_6f;
        float c = 0.530_013_3f;
        float d = 8.283_606f;
        float e = 0.092_465_75f;
        // f ≈ 0.13388 is the encoded value of linear 0.005. There the line gives 0.005, and the
        // log segment gives exp(-4.557) - b ≈ 0.01049 - 0.00549, which is also about 0.005.
        float f = (d * 0.005f) + e;

        Vector3 linearResolution = (gammaRgb - new Vector3(e)) / d;
        Vector3 logResolution = new(
            MathF.Exp((gammaRgb.X - c) / a) - b,
            MathF.Exp((gammaRgb.Y - c) / a) - b,
            MathF.Exp((gammaRgb.Z - c) / a) - b);

        return new Vector3(
            gammaRgb.X > f ? logResolution.X : linearResolution.X,
            gammaRgb.Y > f ? logResolution.Y : linearResolution.Y,
            gammaRgb.Z > f ? logResolution.Z : linearResolution.Z);
    }

    /// <summary>
    ///     將 Blackmagic Film Generation 1 編碼值轉為線性值。
    /// </summary>
    /// <param name="gammaRgb">Blackmagic Film Generation 1 編碼的色彩向量。</param>
    /// <returns>線性色彩空間 (RGB) 的向量。</returns>
    public static Vector3 FromBlackmagicFilmG1(Vector3 gammaRgb)
    {
        float a = 4.969_340_3f;
        float b = 0.035_388_15f;
        float c = 0.032_518_484f;
        float d = 0.186_442_02f;
        float e = 0.672_309_34f;
        // f ≈ 0.06023 is again where both segments give roughly 0.005. Inputs at or below it use
        // the line, which maps b to 0.
        float f = (a * 0.004_999_977f) + b;

        Vector3 linearResolution = (gammaRgb - new Vector3(b)) / a;
        Vector3 logResolution = new(
            MathF.Exp((gammaRgb.X - e) / d) - c,
            MathF.Exp((gammaRgb.Y - e) / d) - c,
            MathF.Exp((gammaRgb.Z - e) / d) - c);

        return new Vector3(
            gammaRgb.X > f ? logResolution.X : linearResolution.X,
            gammaRgb.Y > f ? logResolution.Y : linearResolution.Y,
            gammaRgb.Z > f ? logResolution.Z : linearResolution.Z);
    }

    /// <summary>
    ///     將 S-Log3 編碼值轉為線性值。
    /// </summary>
    /// <param name="gammaRgb">S-Log3 編碼的色彩向量。</param>
    /// <returns>線性色彩空間 (RGB) 的向量。</returns>
    public static Vector3 FromSLog3(Vector3 gammaRgb)
    {
        // The threshold a is code value 171.21 out of 1023, where both segments give 0.01125;
        // inputs exactly at a take the top segment. The top segment maps code 420 (x ≈ 0.4106) to
        // 0.19 - 0.01 = 0.18, and the low segment maps code 95 to 0.
        float a = 171.210_295f / 1023f;
        Vector3 topArea = new(
            MathF.Pow(10f, (gammaRgb.X * 1023f - 420f) / 261.5f) * 0.19000001f - 0.01f,
            MathF.Pow(10f, (gammaRgb.Y * 1023f - 420f) / 261.5f) * 0.19000001f - 0.01f,
            MathF.Pow(10f, (gammaRgb.Z * 1023f - 420f) / 261.5f) * 0.19000001f - 0.01f);

        Vector3 lowArea = new(
            ((gammaRgb.X * 1023f) - 95f) * 0.011_25f / 76.2103f,
            ((gammaRgb.Y * 1023f) - 95f) * 0.011_25f / 76.2103f,
            ((gammaRgb.Z * 1023f) - 95f) * 0.011_25f / 76.2103f);

        return new Vector3(
            gammaRgb.X >= a ? topArea.X : lowArea.X,
            gammaRgb.Y >= a ? topArea.Y : lowArea.Y,
            gammaRgb.Z >= a ? topArea.Z : lowArea.Z);
    }

    /// <summary>
    ///     將 C-Log2 編碼值轉為線性值。
    /// </summary>
    /// <param name="gammaRgb">C-Log2 編碼的色彩向量。</param>
    /// <returns>線性色彩空間 (RGB) 的向量。</returns>
    public static Vector3 FromCLog2(Vector3 gammaRgb)
    {
        float cutoff = 0.092_864_126f;
        float a = 0.241_360_77f;
        float b = 87.099_37f;

        // The segment below the cutoff is the point reflection of the one above. For a distance t
        // from the cutoff, (1 - 10^(-t / a)) / b equals -(10^(t / a) - 1) / b. So x = cutoff ± a
        // gives ±9 / b ≈ ±0.1033, and the cutoff itself gives 0.
        Vector3 belowCutoff = new(
            (1f - MathF.Pow(10f, -(gammaRgb.X - cutoff) / a)) / b,
            (1f - MathF.Pow(10f, -(gammaRgb.Y - cutoff) / a)) / b,
            (1f - MathF.Pow(10f, -(gammaRgb.Z - cutoff) / a)) / b);

        Vector3 aboveCutoff = new(
            (MathF.Pow(10f, (gammaRgb.X - cutoff) / a) - 1f) / b,
            (MathF.Pow(10f, (gammaRgb.Y - cutoff) / a) - 1f) / b,
            (MathF.Pow(10f, (gammaRgb.Z - cutoff) / a) - 1f) / b);

        return new Vector3(
            gammaRgb.X < cutoff ? belowCutoff.X : aboveCutoff.X,
            gammaRgb.Y < cutoff ? belowCutoff.Y : aboveCutoff.Y,
            gammaRgb.Z < cutoff ? belowCutoff.Z : aboveCutoff.Z);
    }

    /// <summary>
    ///     將 D-Log 編碼值轉為線性值。
    /// </summary>
    /// <param name="gammaRgb">D-Log 編碼的色彩向量。</param>
    /// <returns>線性色彩空間 (RGB) 的向量。</returns>
    public static Vector3 FromDLog(Vector3 gammaRgb)
    {
        float cutoff = 0.14f;

        // The line maps 0.0929 to 0 and gives about 0.00782 at the 0.14 cutoff. The power segment
        // gives nearly the same value there, so the switch between segments is close to
        // continuous.
        Vector3 lowArea = (gammaRgb - new Vector3(0.0929f)) / 6.025f;
        Vector3 topArea = new(
            (MathF.Pow(10f, (3.896_16f * gammaRgb.X) - 2.277_52f) - 0.010_8f) / 0.989_2f,
            (MathF.Pow(10f, (3.896_16f * gammaRgb.Y) - 2.277_52f) - 0.010_8f) / 0.989_2f,
            (MathF.Pow(10f, (3.896_16f * gammaRgb.Z) - 2.277_52f) - 0.010_8f) / 0.989_2f);

        return new Vector3(
            gammaRgb.X > cutoff ? topArea.X : lowArea.X,
            gammaRgb.Y > cutoff ? topArea.Y : lowArea.Y,
            gammaRgb.Z > cutoff ? topArea.Z : lowArea.Z);
    }

    /// <summary>
    ///     將 V-Log 編碼值轉為線性值。
    /// </summary>
    /// <param name="gammaRgb">V-Log 編碼的色彩向量。</param>
    /// <returns>線性色彩空間 (RGB) 的向量。</returns>
    public static Vector3 FromVLog(Vector3 gammaRgb)
    {
        float offset = 0.008_73f;
        float a = 0.241_514f;
        float b = 0.598_206f;

        // The line maps 0.125 to 0 and reaches 0.01 at 0.181. The power segment also gives
        // 10^(-1.7275) - offset ≈ 0.0100 at that point.
        Vector3 lowArea = (gammaRgb - new Vector3(0.125f)) / 5.6f;
        // The segment threshold is the literal 0.181 below.
        Vector3 topArea = new(
            MathF.Pow(10f, (gammaRgb.X - b) / a) - offset,
            MathF.Pow(10f, (gammaRgb.Y - b) / a) - offset,
            MathF.Pow(10f, (gammaRgb.Z - b) / a) - offset);

        return new Vector3(
            gammaRgb.X >= 0.181f ? topArea.X : lowArea.X,
            gammaRgb.Y >= 0.181f ? topArea.Y : lowArea.Y,
            gammaRgb.Z >= 0.181f ? topArea.Z : lowArea.Z);
    }

    /// <summary>
    ///     將 N-Log 編碼值轉為線性值。
    /// </summary>
    /// <param name="gammaRgb">N-Log 編碼的色彩向量。</param>
    /// <returns>線性色彩空間 (RGB) 的向量。</returns>
    public static Vector3 FromNLog(Vector3 gammaRgb)
    {
        float a = 0.605_083_1f;
        float b = 0.146_627_56f;
        float c = 0.635_386_1f;
        float d = 0.0075f;
        float cutoff = 0.441_837_73f;

        // The exponential returns 1 at input a and about 0.328 at the cutoff, where the cubic
        // below gives about 0.329. The cubic gives -d at input 0 and stays defined for negative
        // inputs because its exponent is an integer.
        Vector3 topArea = new(
            MathF.Exp((gammaRgb.X - a) / b),
            MathF.Exp((gammaRgb.Y - a) / b),
            MathF.Exp((gammaRgb.Z - a) / b));

        Vector3 lowArea = new(
            MathF.Pow(gammaRgb.X / c, 3f) - d,
            MathF.Pow(gammaRgb.Y / c, 3f) - d,
            MathF.Pow(gammaRgb.Z / c, 3f) - d);

        return new Vector3(
            gammaRgb.X >= cutoff ? topArea.X : lowArea.X,
            gammaRgb.Y >= cutoff ? topArea.Y : lowArea.Y,
            gammaRgb.Z >= cutoff ? topArea.Z : lowArea.Z);
    }

    /// <summary>
    ///     將 ACEScct 編碼值轉為線性值。
    /// </summary>
    /// <param name="gammaRgb">ACEScct 編碼的色彩向量。</param>
    /// <returns>線性色彩空間 (RGB) 的向量。</returns>
    public static Vector3 FromACEScct(Vector3 gammaRgb)
    {
        float cutoff = 0.155_251_15f;
        float a = 10.540_237f;
        float b = 0.072_905_53f;
        float offsetA = 9.72f;
        float offsetB = 17.52f;

        // At the cutoff 0.15525 both segments give 2^-7 = 0.0078125, because 0.15525 × 17.52 -
        // 9.72 = -7. An input of 9.72 / 17.52 ≈ 0.5548 gives 2^0 = 1.
        Vector3 lowArea = (gammaRgb - new Vector3(b)) / a;
        Vector3 topArea = new(
            MathF.Pow(2f, (gammaRgb.X * offsetB) - offsetA),
            MathF.Pow(2f, (gammaRgb.Y * offsetB) - offsetA),
            MathF.Pow(2f, (gammaRgb.Z * offsetB) - offsetA));

        return new Vector3(
            gammaRgb.X > cutoff ? topArea.X : lowArea.X,
            gammaRgb.Y > cutoff ? topArea.Y : lowArea.Y,
            gammaRgb.Z > cutoff ? topArea.Z : lowArea.Z);
    }
}
