/*
 * Builds 3×3 colour matrices between camera or display RGB gamuts and CIE XYZ from xy
 * chromaticities. ToXYZ puts the primaries in as columns, scales them so RGB (1, 1, 1) lands on
 * the gamut's own white, then Bradford-adapts that white to the requested one; FromXYZ is its
 * inverse. ApplyTemperatureTint chains the same pieces with a white shifted by Temperature, and
 * Saturation mixes channels with luma weights. Inversion, transpose and cross product are written
 * out locally in terms of OpenTK rows.
 */
using OpenTK.Mathematics;

namespace Octopus.Colori.Core.Maths.Color;

/// <summary>
/// Colour matrices for column vectors (out = matrix * in), derived from xy chromaticities. A
/// <c>D65</c> or <c>D50</c> suffix names the white of the XYZ side; its white maps to RGB (1, 1, 1).
/// </summary>
public static class Matrix
{
	// Primaries red, green, blue, then the gamut's own white.
	static readonly Vector2[] Rec709 = { new( 0.64f, 0.33f ), new( 0.30f, 0.60f ), new( 0.15f, 0.06f ), Temperature.D65ChromaticityXY() };
	static readonly Vector2[] Rec2020 = { new( 0.708f, 0.292f ), new( 0.170f, 0.797f ), new( 0.131f, 0.046f ), Temperature.D65ChromaticityXY() };
	static readonly Vector2[] AlexaWideGamut = { new( 0.6840f, 0.3130f ), new( 0.2210f, 0.8480f ), new( 0.0861f, -0.1020f ), Temperature.D65ChromaticityXY() };
	static readonly Vector2[] RedWideGamut = { new( 0.780308f, 0.304253f ), new( 0.121595f, 1.493994f ), new( 0.095612f, -0.084589f ), Temperature.D65ChromaticityXY() };
	static readonly Vector2[] BlackmagicWideGamut = { new( 0.7177215f, 0.3171181f ), new( 0.2280410f, 0.8615690f ), new( 0.1005841f, -0.0820452f ), Temperature.D65ChromaticityXY() };
	static readonly Vector2[] SonySGamut3Cine = { new( 0.766f, 0.275f ), new( 0.225f, 0.800f ), new( 0.089f, -0.087f ), Temperature.D65ChromaticityXY() };
	static readonly Vector2[] CanonCinemaGamut = { new( 0.74f, 0.27f ), new( 0.17f, 1.14f ), new( 0.08f, -0.10f ), Temperature.D65ChromaticityXY() };
	static readonly Vector2[] DJIDGamut = { new( 0.71f, 0.31f ), new( 0.21f, 0.88f ), new( 0.09f, -0.08f ), Temperature.D65ChromaticityXY() };
	static readonly Vector2[] PanasonicVGamut = { new( 0.730f, 0.280f ), new( 0.165f, 0.840f ), new( 0.100f, -0.030f ), Temperature.D65ChromaticityXY() };
	/// <summary>
	/// Unlike the gamuts above it, this table and the next carry their own white rather than D65,
	/// so both of their D65 and D50 variants include a Bradford step.
	/// </summary>
	static readonly Vector2[] ACESAp1 = { new( 0.713f, 0.293f ), new( 0.165f, 0.830f ), new( 0.128f, 0.044f ), new( 0.32168f, 0.33767f ) };
	static readonly Vector2[] BlackmagicFilmGen1 = { new( 0.9173f, 0.2502f ), new( 0.2833f, 1.7072f ), new( 0.0856f, -0.0708f ), new( 0.3135f, 0.3305f ) };
	static readonly Vector2[] P3 = { new( 0.680f, 0.320f ), new( 0.265f, 0.690f ), new( 0.150f, 0.060f ), Temperature.D65ChromaticityXY() };

	/// <summary>
	/// Each XYZto… method inverts the matching RGB-to-XYZ matrix built for the named white.
	/// </summary>
	public static Matrix3 XYZToRec709D65() => FromXYZ( Rec709, WhitePoint.D65 );
	public static Matrix3 XYZToRec709D50() => FromXYZ( Rec709, WhitePoint.D50 );
	public static Matrix3 XYZToRec2020D65() => FromXYZ( Rec2020, WhitePoint.D65 );
	public static Matrix3 XYZToRec2020D50() => FromXYZ( Rec2020, WhitePoint.D50 );
	public static Matrix3 XYZtoAlexaWideGamutD65() => FromXYZ( AlexaWideGamut, WhitePoint.D65 );
	public static Matrix3 XYZtoAlexaWideGamutD50() => FromXYZ( AlexaWideGamut, WhitePoint.D50 );
	public static Matrix3 XYZtoRedWideGamutD65() => FromXYZ( RedWideGamut, WhitePoint.D65 );
	public static Matrix3 XYZtoRedWideGamutD50() => FromXYZ( RedWideGamut, WhitePoint.D50 );
	public static Matrix3 XYZtoBlackmagicWideGamutD65() => FromXYZ( BlackmagicWideGamut, WhitePoint.D65 );
	public static Matrix3 XYZtoBlackmagicWideGamutD50() => FromXYZ( BlackmagicWideGamut, WhitePoint.D50 );
	public static Matrix3 XYZtoSonySGamut3CineD65() => FromXYZ( SonySGamut3Cine, WhitePoint.D65 );
	public static Matrix3 XYZtoSonySGamut3CineD50() => FromXYZ( SonySGamut3Cine, WhitePoint.D50 );
	public static Matrix3 XYZtoCanonCinemaGamutD65() => FromXYZ( CanonCinemaGamut, WhitePoint.D65 );
	public static Matrix3 XYZtoCanonCinemaGamutD50() => FromXYZ( CanonCinemaGamut, WhitePoint.D50 );
	public static Matrix3 XYZtoDJIDGamutD65() => FromXYZ( DJIDGamut, WhitePoint.D65 );
	public static Matrix3 XYZtoDJIDGamutD50() => FromXYZ( DJIDGamut, WhitePoint.D50 );
	public static Matrix3 XYZtoPanasonicVGamutD65() => FromXYZ( PanasonicVGamut, WhitePoint.D65 );
	public static Matrix3 XYZtoPanasonicVGamutD50() => FromXYZ( PanasonicVGamut, WhitePoint.D50 );
	public static Matrix3 XYZtoACESAp1D65() => FromXYZ( ACESAp1, WhitePoint.D65 );
	public static Matrix3 XYZtoACESAp1D50() => FromXYZ( ACESAp1, WhitePoint.D50 );
	public static Matrix3 XYZtoBlackmagicFilmGen1D65() => FromXYZ( BlackmagicFilmGen1, WhitePoint.D65 );
	public static Matrix3 XYZtoBlackmagicFilmGen1D50() => FromXYZ( BlackmagicFilmGen1, WhitePoint.D50 );
	public static Matrix3 XYZtoP3D65() => FromXYZ( P3, WhitePoint.D65 );
	public static Matrix3 XYZtoP3D50() => FromXYZ( P3, WhitePoint.D50 );

	/// <summary>
	/// With Rec709's own white of D65, the D65 variant skips adaptation only if the two
	/// chromaticities compare exactly equal in Bradford.
	/// </summary>
	public static Matrix3 Rec709D65toXYZ() => ToXYZ( Rec709, WhitePoint.D65 );
	public static Matrix3 Rec709D50toXYZ() => ToXYZ( Rec709, WhitePoint.D50 );

	/// <summary>
	/// The Y row of Rec709D65toXYZ: about (0.2126, 0.7152, 0.0722).
	/// </summary>
	public static Vector3 Rec709LuminanceWeights() => Rec709D65toXYZ().Row1;

	/// <summary>
	/// Blends each channel with the weighted luma: 0 gives grey, 1 exactly the identity.
	/// </summary>
	public static Matrix3 Saturation( float saturation, Vector3 lumaWeights )
	{
		// Every row sums to (1 − s)·Σweights + s, which is 1 when the weights sum to 1, so greys
		// stay grey. For example, with s = 0.5 and the Rec.709 weights, pure red (1, 0, 0) becomes
		// about (0.606, 0.106, 0.106).
		var grey = lumaWeights * (1 - saturation);
		return new Matrix3(
			grey + new Vector3( saturation, 0, 0 ),
			grey + new Vector3( 0, saturation, 0 ),
			grey + new Vector3( 0, 0, saturation ) );
	}

	/// <summary>
	/// Linear Rec.709 matrix that adapts (Bradford) the white given by the offsets (kelvin along the
	/// Planckian locus, tint across it) to the reference white: positive temperature warms,
	/// positive tint adds magenta. Zero offsets give exactly the identity.
	/// </summary>
	public static Matrix3 ApplyTemperatureTint( float temperatureOffset, float tintOffset, WhitePoint whitePoint )
	{
		// Returning early gives an exact identity; going through the inversions and products below
		// would leave float residue.
		if ( temperatureOffset == 0 && tintOffset == 0 )
			return Matrix3.Identity;

		// Temperature works in CIE 1960 uv, and Bradford needs xy, so the shifted white is
		// converted back.
		var source = Temperature.ToXY( Temperature.SourceWhiteUV( temperatureOffset, tintOffset, whitePoint ) );
		// Read right to left: Rec.709 to XYZ, adapt from the shifted white to the reference white,
		// then back to Rec.709. A colour matching the shifted white therefore comes out neutral.
		return Invert( ToXYZ( Rec709, whitePoint ) ) * Bradford( source, whitePoint.Chromaticity() ) * ToXYZ( Rec709, whitePoint );
	}

	static Matrix3 FromXYZ( Vector2[] gamut, WhitePoint whitePoint ) => Invert( ToXYZ( gamut, whitePoint ) );

	// Standard derivation: primaries as XYZ columns, scaled so that RGB (1, 1, 1) gives the gamut
	// white, then adapted from that white to the requested one.
	static Matrix3 ToXYZ( Vector2[] gamut, WhitePoint whitePoint )
	{
		// XYZ gives each primary at Y = 1, so a primary's y must not be 0. The transpose turns the
		// three rows into columns.
		var primaries = Transpose( new Matrix3( XYZ( gamut[0] ), XYZ( gamut[1] ), XYZ( gamut[2] ) ) );
		// Solves primaries · scale = white XYZ, so that scaling the columns by it makes (1, 1, 1)
		// produce the gamut white.
		var scale = Invert( primaries ) * XYZ( gamut[3] );
		return Bradford( gamut[3], whitePoint.Chromaticity() ) * primaries * CreateMatrix3.Diagonal( scale );
	}

	/// <summary>
	/// Maps XYZ from one white to another in Bradford cone space. Both whites are taken at Y = 1.
	/// </summary>
	static Matrix3 Bradford( Vector2 from, Vector2 to )
	{
		if ( from == to )
			return Matrix3.Identity;

		var cone = new Matrix3(
			new Vector3( 0.8951f, 0.2664f, -0.1614f ),
			new Vector3( -0.7502f, 1.7135f, 0.0367f ),
			new Vector3( 0.0389f, -0.0685f, 1.0296f ) );
		// Reading right to left, this converts to cone responses, scales each cone by the
		// componentwise ratio of the target white to the source white, and converts back.
		return Invert( cone ) * CreateMatrix3.Diagonal( cone * XYZ( to ) / (cone * XYZ( from )) ) * cone;
	}

	/// <summary>
	/// XYZ of a chromaticity at Y = 1.
	/// </summary>
	internal static Vector3 XYZ( Vector2 xy ) => new( xy.X / xy.Y, 1, (1 - xy.X - xy.Y) / xy.Y );

	static Matrix3 Transpose( Matrix3 m ) => new(
		new Vector3( m.Row0.X, m.Row1.X, m.Row2.X ),
		new Vector3( m.Row0.Y, m.Row1.Y, m.Row2.Y ),
		new Vector3( m.Row0.Z, m.Row1.Z, m.Row2.Z ) );

	/// <summary>
	/// Rows b×c, c×a and a×b, transposed, form the adjugate. Dividing by the determinant a·(b×c)
	/// gives the inverse. A singular matrix makes the determinant 0 and yields infinite or NaN
	/// entries instead of throwing.
	/// </summary>
	internal static Matrix3 Invert( Matrix3 m )
	{
		var (a, b, c) = (m.Row0, m.Row1, m.Row2);
		var adjugate = Transpose( new Matrix3( Cross( b, c ), Cross( c, a ), Cross( a, b ) ) );
		var det = Vector3.Dot( a, Cross( b, c ) );
		return new Matrix3( adjugate.Row0 / det, adjugate.Row1 / det, adjugate.Row2 / det );
	}

	static Vector3 Cross( Vector3 a, Vector3 b ) => new( a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X );
}
