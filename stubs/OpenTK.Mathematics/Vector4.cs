// Stands in for OpenTK.Mathematics (written from the project's callers).
using System.Runtime.InteropServices;

namespace OpenTK.Mathematics;

[StructLayout(LayoutKind.Sequential)]
public struct Vector4 : IEquatable<Vector4>
{
	[System.Text.Json.Serialization.JsonInclude] public float X;
	[System.Text.Json.Serialization.JsonInclude] public float Y;
	[System.Text.Json.Serialization.JsonInclude] public float Z;
	[System.Text.Json.Serialization.JsonInclude] public float W;

	public Vector4(float value) { X = value; Y = value; Z = value; W = value; }
	public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
	public Vector4(Vector3 v, float w) { X = v.X; Y = v.Y; Z = v.Z; W = w; }

	public static bool operator ==(Vector4 a, Vector4 b) => a.Equals(b);
	public static bool operator !=(Vector4 a, Vector4 b) => !a.Equals(b);

	public bool Equals(Vector4 other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
	public override bool Equals(object? obj) => obj is Vector4 v && Equals(v);
	public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
	public override string ToString() => $"({X}, {Y}, {Z}, {W})";
}
