/*
 * Maps each WhitePoint to its colour temperature (D50 → 5000, D65 → 6500) and to its xy
 * chromaticity from Temperature; any other value throws ArgumentOutOfRangeException.
 */
using OpenTK.Mathematics;
using System;

namespace Octopus.Colori.Core.Maths.Color;

public static partial class Extensions
{
	public static float ColorTemperature( this WhitePoint whitePoint )
		=> whitePoint switch
		{
			WhitePoint.D50 => 5000,
			WhitePoint.D65 => 6500,
			_ => throw new ArgumentOutOfRangeException()
		};

	public static Vector2 Chromaticity( this WhitePoint whitePoint )
		=> whitePoint switch
		{
			WhitePoint.D50 => Temperature.D50ChromaticityXY(),
			WhitePoint.D65 => Temperature.D65ChromaticityXY(),
			_ => throw new ArgumentOutOfRangeException()
		};


}
