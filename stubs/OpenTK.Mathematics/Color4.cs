// Stands in for OpenTK.Mathematics (written from the project's callers).
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace OpenTK.Mathematics;

[StructLayout(LayoutKind.Sequential)]
public struct Color4 : IEquatable<Color4>
{
	[JsonInclude] public float R;
	[JsonInclude] public float G;
	[JsonInclude] public float B;
	[JsonInclude] public float A;

	public static Color4 White => new(1f, 1f, 1f, 1f);
	public static Color4 Black => new(0f, 0f, 0f, 1f);
	/// <summary>
	/// In this stub, Transparent is black with zero alpha. OpenTK's Color4.Transparent is white
	/// with zero alpha, so code that reads its RGB channels sees different values.
	/// </summary>
	public static Color4 Transparent => new(0f, 0f, 0f, 0f);

	public Color4(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
	public Color4(byte r, byte g, byte b, byte a) : this(r / 255f, g / 255f, b / 255f, a / 255f) { }

	// Hue in x (0..1), saturation in y, value in z, alpha in w.
	public static Color4 FromHsv(Vector4 hsv)
	{
		float h = (hsv.X - MathF.Floor(hsv.X)) * 6f, c = hsv.Z * hsv.Y, m = hsv.Z - c;
		return FromHue(h, c, m, hsv.W);
	}

	public static Vector4 ToHsv(Color4 rgb)
	{
		float max = MathF.Max(rgb.R, MathF.Max(rgb.G, rgb.B)), c = max - MathF.Min(rgb.R, MathF.Min(rgb.G, rgb.B));
		return new Vector4(Hue(rgb, max, c), max == 0f ? 0f : c / max, max, rgb.A);
	}

	// Hue in x (0..1), saturation in y, lightness in z, alpha in w.
	public static Color4 FromHsl(Vector4 hsl)
	{
		float h = (hsl.X - MathF.Floor(hsl.X)) * 6f, c = (1f - MathF.Abs(2f * hsl.Z - 1f)) * hsl.Y, m = hsl.Z - c / 2f;
		return FromHue(h, c, m, hsl.W);
	}

	private static Color4 FromHue(float h, float c, float m, float a)
	{
		float x = c * (1f - MathF.Abs(h % 2f - 1f));
		var (r, g, b) = (int)h switch
		{
			0 => (c, x, 0f), 1 => (x, c, 0f), 2 => (0f, c, x),
			3 => (0f, x, c), 4 => (x, 0f, c), _ => (c, 0f, x)
		};
		return new Color4(r + m, g + m, b + m, a);
	}

	private static float Hue(Color4 rgb, float max, float c)
	{
		if (c == 0f) return 0f;
		float h = max == rgb.R ? (rgb.G - rgb.B) / c % 6f : max == rgb.G ? (rgb.B - rgb.R) / c + 2f : (rgb.R - rgb.G) / c + 4f;
		return (h < 0f ? h + 6f : h) / 6f;
	}

	// Packed as 0xAARRGGBB.
	public readonly int ToArgb() => unchecked((int)((uint)(A * 255f) << 24 | (uint)(R * 255f) << 16 | (uint)(G * 255f) << 8 | (uint)(B * 255f)));

	public static bool operator ==(Color4 a, Color4 b) => a.Equals(b);
	public static bool operator !=(Color4 a, Color4 b) => !a.Equals(b);

	public bool Equals(Color4 other) => R == other.R && G == other.G && B == other.B && A == other.A;
	public override bool Equals(object? obj) => obj is Color4 c && Equals(c);
	public override int GetHashCode() => HashCode.Combine(R, G, B, A);
}
