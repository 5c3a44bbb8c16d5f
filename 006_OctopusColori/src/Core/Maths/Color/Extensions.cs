/*
 * Two switch lookups over enums: one gives a nominal colour temperature for a lighting Illuminant,
 * the other sends an RGB triple to the matching decoder in Linearize for a Correction.GammaSpace.
 */
using OpenTK.Mathematics;

namespace Octopus.Colori.Core.Maths.Color;

public static partial class Extensions
{
	/// <summary>
	/// Several illuminants share one value, e.g. Daylight, Flash, FineWeather, StandardLightB and
	/// D55 all give 5500; an unlisted value throws a plain Exception.
	/// </summary>
	public static float ColorTemperature( this Illuminant illuminant )
		=> illuminant switch
		{
			Illuminant.Tungsten or Illuminant.StandardLightA => 2850f,
			Illuminant.ISOStudioTungsten => 3200f,
			Illuminant.D50 => 5000f,
			Illuminant.Daylight
				or Illuminant.Flash
				or Illuminant.FineWeather
				or Illuminant.StandardLightB
				or Illuminant.D55 => 5500f,
			Illuminant.CloudyWeather
				or Illuminant.StandardLightC
				or Illuminant.D65 => 6500f,
			Illuminant.Shade
				or Illuminant.D75 => 7500f,
			Illuminant.DaylightFluorescent => 6400f,
			Illuminant.DayWhiteFluorescent => 5050f,
			Illuminant.Fluorescent
				or Illuminant.CoolWhiteFluorescent => 4150f,
			Illuminant.WhiteFluorescent => 3525f,
			Illuminant.WarmWhiteFluorescent => 2925f,
			_ => throw new Exception( "Unknown illuminant" )
		};

	/// <summary>
	/// A gamma space without an arm here falls to the default and returns rgb unchanged instead of
	/// throwing.
	/// </summary>
	public static Vector3 Linearize( this Correction.GammaSpace gammaSpace, in Vector3 rgb )
		=> gammaSpace switch
		{
			Correction.GammaSpace.Rec709 => Color.Linearize.From709( rgb ),
			Correction.GammaSpace.Rec2020HLG => Color.Linearize.From2020HLG( rgb ),
			Correction.GammaSpace.sRGB => Color.Linearize.FromSRGB( rgb ),

			Correction.GammaSpace.LogC3 => Color.Linearize.FromLogC3( rgb ),
			Correction.GammaSpace.Log3G10 => Color.Linearize.FromLog3G10( rgb ),
			Correction.GammaSpace.FilmGen5 => Color.Linearize.FromBlackmagicFilmG5( rgb ),
			Correction.GammaSpace.SLog3 => Color.Linearize.FromSLog3( rgb ),
			Correction.GammaSpace.CLog2 => Color.Linearize.FromCLog2( rgb ),
			Correction.GammaSpace.DLog => Color.Linearize.FromDLog( rgb ),
			Correction.GammaSpace.VLog => Color.Linearize.FromVLog( rgb ),
			Correction.GammaSpace.NLog => Color.Linearize.FromNLog( rgb ),
			Correction.GammaSpace.ACEScct => Color.Linearize.FromACEScct( rgb ),
			Correction.GammaSpace.FilmGen1 => Color.Linearize.FromBlackmagicFilmG1( rgb ),

			_ => rgb
		};
}
