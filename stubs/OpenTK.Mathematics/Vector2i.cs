// Stands in for OpenTK.Mathematics (written from the project's callers).
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace OpenTK.Mathematics;

[StructLayout(LayoutKind.Sequential)]
public struct Vector2i : IEquatable<Vector2i>
{
	[JsonInclude] public int X;
	[JsonInclude] public int Y;

	public static readonly Vector2i Zero = new(0, 0);
	public static readonly Vector2i One = new(1, 1);

	public Vector2i(int x, int y) { X = x; Y = y; }

	public readonly Vector2i Yx => new(Y, X);
	public readonly Vector2 ToVector2() => new(X, Y);
	public readonly void Deconstruct(out int x, out int y) { x = X; y = Y; }

	public static Vector2i operator +(Vector2i a, Vector2i b) => new(a.X + b.X, a.Y + b.Y);
	public static Vector2i operator /(Vector2i a, Vector2i b) => new(a.X / b.X, a.Y / b.Y);
	public static Vector2i operator /(Vector2i a, int s) => new(a.X / s, a.Y / s);
	public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
	public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
	public static explicit operator Vector2(Vector2i v) => new(v.X, v.Y);

	public bool Equals(Vector2i other) => X == other.X && Y == other.Y;
	public override bool Equals(object? obj) => obj is Vector2i v && Equals(v);
	public override int GetHashCode() => HashCode.Combine(X, Y);
}
