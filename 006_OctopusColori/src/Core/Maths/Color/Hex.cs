/*
 * Converts Color4 to and from hex strings: ToHex scales each 0–1 channel to a byte and writes
 * #RRGGBB or #RRGGBBAA, and Parse reads 3, 4, 6 or 8 hex digits back into a Color4.
 */
using OpenTK.Mathematics;

namespace Octopus.Colori.Core.Maths.Color;

public static class Hex
{
	public static string ToHex( this Color4 color, bool includeAlpha = true )
	{
		// The cast truncates, so 0.5 becomes 127 (7F), not 128; channels are expected in 0–1 and
		// are not clamped.
		var r = (byte)(color.R * 255f);
		var g = (byte)(color.G * 255f);
		var b = (byte)(color.B * 255f);
		var a = (byte)(color.A * 255f);

		return includeAlpha
			? $"#{r:X2}{g:X2}{b:X2}{a:X2}"
			: $"#{r:X2}{g:X2}{b:X2}";
	}

	/// <summary>
	/// Returns null for null input or an unsupported digit count; a non-hex digit makes byte.Parse
	/// throw instead.
	/// </summary>
	public static Color4? Parse( string hex )
	{
		if ( hex == null )
			return null;

		// Whitespace is trimmed before the '#', so " #fff " is accepted; TrimStart drops every
		// leading '#'.
		hex = hex.Trim().TrimStart( '#' );

		// Short forms repeat each digit, so "f80" reads as ff8800 with alpha ff.
		return hex.Length switch
		{
			3 => new Color4(
				HexByte( hex[0], hex[0] ),
				HexByte( hex[1], hex[1] ),
				HexByte( hex[2], hex[2] ),
				255
			),
			4 => new Color4(
				HexByte( hex[0], hex[0] ),
				HexByte( hex[1], hex[1] ),
				HexByte( hex[2], hex[2] ),
				HexByte( hex[3], hex[3] )
			),
			6 => new Color4(
				ParseByte( hex[..2] ),
				ParseByte( hex[2..4] ),
				ParseByte( hex[4..6] ),
				255
			),
			8 => new Color4(
				ParseByte( hex[..2] ),
				ParseByte( hex[2..4] ),
				ParseByte( hex[4..6] ),
				ParseByte( hex[6..8] )
			),
			_ => null
		};

		static byte HexByte( char a, char b ) =>
			byte.Parse( $"{a}{b}", System.Globalization.NumberStyles.HexNumber );

		static byte ParseByte( string s ) =>
			byte.Parse( s, System.Globalization.NumberStyles.HexNumber );
	}
}
