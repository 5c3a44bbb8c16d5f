/*
 * Builds a 3×3 matrix with the given vector on its diagonal and zeros elsewhere.
 */
using OpenTK.Mathematics;

namespace Octopus.Colori.Core.Maths;

public static class CreateMatrix3
{
	public static Matrix3 Diagonal( in Vector3 diagonal)
	{
		return new Matrix3(
			new Vector3( diagonal.X, 0, 0 ),
			new Vector3( 0, diagonal.Y, 0 ),
			new Vector3( 0, 0, diagonal.Z )
		);
	}
}
