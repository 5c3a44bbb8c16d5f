// Stands in for OpenTK.Mathematics (written from the project's callers).
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace OpenTK.Mathematics;

[StructLayout(LayoutKind.Sequential)]
public struct Vector2 : IEquatable<Vector2>
{
	[JsonInclude] public float X;
	[JsonInclude] public float Y;

	public Vector2(float x, float y) { X = x; Y = y; }

	public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
	public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
	public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
	public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
	public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
	public static Vector2 operator *(float s, Vector2 a) => a * s;
	public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
	public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
	public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
	public static explicit operator Vector2i(Vector2 v) => new((int)v.X, (int)v.Y);

	public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
	public override bool Equals(object? obj) => obj is Vector2 v && Equals(v);
	public override int GetHashCode() => HashCode.Combine(X, Y);
}
