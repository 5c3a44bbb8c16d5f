/*
 * Extension helpers for OpenTK integer vectors and 3×3 matrices: size products, aspect ratios,
 * fitting a rectangle inside a container, row-wise matrix scaling and interpolation, and
 * conversions to arrays and display strings. ConstrainDimensions and FitAspectRatio share the same
 * comparison of the content ratio against the container ratio.
 */
using OpenTK.Mathematics;
using Math = System.Math;

namespace Octopus.Colori.Core.Maths;

public static class Extensions
{
	public static int Area( this Vector2i vector )
		=> vector.X * vector.Y;

	public static int Volume( this Vector3i vector )
		=> vector.X * vector.Y * vector.Z;

	public static Rational AspectRatio( this Vector2i vector, bool transpose = false )
		=> transpose ? new Rational( vector.Y, vector.X ) : new Rational( vector.X, vector.Y );

	/// <summary>
	/// Returns dimensions untouched when they already fit; otherwise scales to the limiting side,
	/// e.g. 3840×1600 in 1920×1080: fit 2.4 &gt; fill 1.78, so width 1920 and height 1920 / 2.4 =
	/// 800.
	/// </summary>
	public static Vector2i ConstrainDimensions( this Vector2i container, in Vector2i dimensions )
	{
		if ( dimensions.X <= container.X && dimensions.Y <= container.Y ) return dimensions;

		var fit = dimensions.AspectRatio().ToSingle();
		var fill = container.X / (float)container.Y;
		var size = new Vector2i();

		if ( fit > fill )
		{
			size.X = container.X;
			size.Y = (int)(size.X / fit);
		}
		else
		{
			size.Y = container.Y;
			size.X = (int)(size.Y * fit);
		}

		// Taking the minimum keeps the result from exceeding the source size on either axis.
		return new Vector2i( Math.Min( size.X, dimensions.X ), Math.Min( size.Y, dimensions.Y ) );
	}

	/// <summary>
	/// size is the largest rectangle of aspectRatio inside container and position centres it, e.g.
	/// 1920×1080 with 4/3 gives size 1440×1080 at (240, 0).
	/// </summary>
	public static void FitAspectRatio( this Vector2i container, Rational aspectRatio, out Vector2i position, out Vector2i size )
	{
		var fit = aspectRatio.ToSingle();
		var fill = container.X / (float)container.Y;

		if ( fit > fill )
		{
			size.X = container.X;
			size.Y = (int)(size.X / fit);
		}
		else
		{
			size.Y = container.Y;
			size.X = (int)(size.Y * fit);
		}

		var origin = new Vector2i( 0, 0 );
		// The offset is half the leftover space on each axis; the zero origin adds nothing.
		position = origin + (Vector2i)(container.ToVector2() * 0.5f - size.ToVector2() * 0.5f);
	}

	public static Vector2i ScaleToHeight( this Vector2i originalSize, int newHeight )
	{
		// The other side follows the same ratio and is truncated, e.g. 1920×1080 scaled to height
		// 540 gives 960×540.
		var scale = newHeight / (float)originalSize.Y;
		return new Vector2i( (int)(originalSize.X * scale), newHeight );
	}

	public static Vector2i ScaleToWidth( this Vector2i originalSize, int newWidth )
	{
		var scale = newWidth / (float)originalSize.X;
		return new Vector2i( newWidth, (int)(originalSize.Y * scale) );
	}

	/// <summary>
	/// Changes the caller's matrix through ref; scaling all three rows multiplies every element by
	/// factor.
	/// </summary>
	public static void Scale( this ref Matrix3 matrix, float factor )
	{
		matrix.Row0 *= factor;
		matrix.Row1 *= factor;
		matrix.Row2 *= factor;
	}

	/// <summary>
	/// Interpolates each row on its own; lerp 0 gives matrix, 1 gives to, and values outside 0–1
	/// extrapolate.
	/// </summary>
	public static Matrix3 LinearInterpolate( this Matrix3 matrix, in Matrix3 to, float lerp )
	{
		return new Matrix3
		{
			Row0 = LinearInterpolate( matrix.Row0, in to.Row0, lerp ),
			Row1 = LinearInterpolate( matrix.Row1, in to.Row1, lerp ),
			Row2 = LinearInterpolate( matrix.Row2, in to.Row2, lerp )
		};
	}


	/// <summary>
	/// Row-major order: entries 0–2 come from Row0, 3–5 from Row1, 6–8 from Row2.
	/// </summary>
	public static float[] ToArray( this Matrix3 matrix )
	{
		return new[]
			{
				matrix.Row0[0], matrix.Row0[1], matrix.Row0[2],
				matrix.Row1[0], matrix.Row1[1], matrix.Row1[2],
				matrix.Row2[0], matrix.Row2[1], matrix.Row2[2]
			};
	}

	public static Vector2i ToVector2i( this Vector2 vector )
		=> new( (int)vector.X, (int)vector.Y );

	public static string ToNiceString( this Vector2i vector )
		=> $"{vector.X} × {vector.Y}";

	public static string ToResolutionString( this Vector2i vector )
	{
		// Only these exact sizes get a label; anything else falls back to "W × H".
		return (vector.X, vector.Y) switch
		{
			(3840, 2160) => "UHD",
			(4096, 2160) => "4K",
			(7680, 4320) => "8K",
			(1920, 1080) => "HD",
			_ => vector.ToNiceString()
		};
	}

	public static int[] ToArray( this Vector2i vector )
		=> new[] { vector.X, vector.Y };

	public static int[] ToArray( this Vector3i vector )
		=> new[] { vector.X, vector.Y, vector.Z };

	public static float MinEntry( this Vector3 vector )
		=> Math.Min( Math.Min( vector.X, vector.Y ), vector.Z );

	public static float MaxEntry( this Vector3 vector )
		=> Math.Max( Math.Max( vector.X, vector.Y ), vector.Z );

	/// <summary>
	/// E.g. from (0,0,0) to (4,8,0) with lerp 0.25 gives (1,2,0).
	/// </summary>
	public static Vector3 LinearInterpolate( this Vector3 vector, in Vector3 to, float lerp )
		=> vector + (to - vector) * lerp;
}
