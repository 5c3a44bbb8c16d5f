// Stands in for OpenTK.Mathematics (written from the project's callers).
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace OpenTK.Mathematics;

[StructLayout(LayoutKind.Sequential)]
public struct Vector3 : IEquatable<Vector3>
{
	[JsonInclude] public float X;
	[JsonInclude] public float Y;
	[JsonInclude] public float Z;

	public static readonly Vector3 Zero = new(0f);
	public static readonly Vector3 One = new(1f);

	public Vector3(float value) { X = value; Y = value; Z = value; }
	public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

	public float this[int index]
	{
		readonly get => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new IndexOutOfRangeException() };
		set { switch (index) { case 0: X = value; break; case 1: Y = value; break; case 2: Z = value; break; default: throw new IndexOutOfRangeException(); } }
	}

	public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
	/// <summary>
	/// Math.Clamp throws ArgumentException when a min component is greater than its max. OpenTK's
	/// Vector3.Clamp does not throw in that case.
	/// </summary>
	public static Vector3 Clamp(Vector3 v, Vector3 min, Vector3 max) =>
		new(Math.Clamp(v.X, min.X, max.X), Math.Clamp(v.Y, min.Y, max.Y), Math.Clamp(v.Z, min.Z, max.Z));

	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static Vector3 operator /(Vector3 a, Vector3 b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
	public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
	public static Vector3 operator /(Vector3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
	public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
	public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

	public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
	public override bool Equals(object? obj) => obj is Vector3 v && Equals(v);
	public override int GetHashCode() => HashCode.Combine(X, Y, Z);
}
