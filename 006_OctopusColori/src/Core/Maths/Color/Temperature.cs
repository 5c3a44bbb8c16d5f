using Octopus.Colori.Correction;
using OpenTK.Mathematics;

namespace Octopus.Colori.Core.Maths.Color;

/// <summary>
/// White points and the temperature/tint model behind Matrix.ApplyTemperatureTint. Tint is 3000 ×
/// the Duv (CIE 1960) of the assumed white, so ±150 is ±0.05; a greener white means more magenta.
/// </summary>
public static class Temperature
{
	const float TintScale = 3000;

	public static Vector2 D50ChromaticityXY() => new( 0.3457f, 0.3585f );

	public static Vector2 D65ChromaticityXY() => new( 0.3127f, 0.3290f );

	/// <summary>
	/// Offsets (kelvin, tint) that make ApplyTemperatureTint(…, whitePoint) turn the picked colour
	/// grey, each clamped to ±its maximum. The colour is in the clip's own gamma and gamut.
	/// </summary>
	public static (float, float) CalculateTemperatureTintOffset( ref Vector3 color, GammaSpace gammaSpace, ColorSpace colorSpace, WhitePoint whitePoint, float maxTemperatureOffset, float maxTintOffset )
	{
		var xyz = Matrix.Invert( colorSpace.FromXYZ( whitePoint ) ) * gammaSpace.Linearize( color );
		var sum = xyz.X + xyz.Y + xyz.Z;
		if ( !(sum > 0) )
			return (0, 0);

		// Newton's method on the white the offsets stand for, which must match the picked colour.
		var target = ToUV( new Vector2( xyz.X / sum, xyz.Y / sum ) );
		float temperature = 0, tint = 0;
		for ( var i = 0; i < 20; i++ )
		{
			var f = SourceWhiteUV( temperature, tint, whitePoint ) - target;
			var a = (SourceWhiteUV( temperature + 10, tint, whitePoint ) - target - f) / 10;
			var b = SourceWhiteUV( temperature, tint + 1, whitePoint ) - target - f;
			var det = a.X * b.Y - a.Y * b.X;
			if ( !(MathF.Abs( det ) > 0) )
				break;
			temperature = Math.Clamp( temperature - (f.X * b.Y - f.Y * b.X) / det, -maxTemperatureOffset, maxTemperatureOffset );
			tint = Math.Clamp( tint - (a.X * f.Y - a.Y * f.X) / det, -maxTintOffset, maxTintOffset );
		}
		return (temperature, tint);
	}

	/// <summary>
	/// The reference white (uv) moved along the Planckian locus by the temperature offset, in
	/// mireds at 6500 K's rate so that ±5000 stays mild at either end, then by tint along the
	/// locus normal towards green. The same offsets mean the same shift for D50 and D65.
	/// </summary>
	internal static Vector2 SourceWhiteUV( float temperatureOffset, float tintOffset, WhitePoint whitePoint )
	{
		var nominal = whitePoint.ColorTemperature();
		var kelvin = 1e6 / Math.Clamp( 1e6 / nominal - temperatureOffset * (1e6 / (6500 * 6500)), 40, 1000 );
		var slope = Planckian( kelvin * 1.01 ) - Planckian( kelvin * 0.99 );
		var normal = new Vector2( slope.Y, -slope.X ) / MathF.Sqrt( slope.X * slope.X + slope.Y * slope.Y );
		return ToUV( whitePoint.Chromaticity() ) + Planckian( kelvin ) - Planckian( nominal ) + normal * (tintOffset / TintScale);
	}

	// Krystek's (1985) rational approximation of the Planckian locus in CIE 1960 uv, 1000-15000 K (used up to 25000 K).
	static Vector2 Planckian( double t ) => new(
		(float)((0.860117757 + 1.54118254e-4 * t + 1.28641212e-7 * t * t) / (1 + 8.42420235e-4 * t + 7.08145163e-7 * t * t)),
		(float)((0.317398726 + 4.22806245e-5 * t + 4.20481691e-8 * t * t) / (1 - 2.89741816e-5 * t + 1.61456053e-7 * t * t)) );

	static Vector2 ToUV( Vector2 xy ) => new Vector2( 4 * xy.X, 6 * xy.Y ) / (-2 * xy.X + 12 * xy.Y + 3);

	internal static Vector2 ToXY( Vector2 uv ) => new Vector2( 3 * uv.X, 2 * uv.Y ) / (2 * uv.X - 8 * uv.Y + 4);
}
