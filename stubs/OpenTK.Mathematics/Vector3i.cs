// Stands in for OpenTK.Mathematics (written from the project's callers).
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace OpenTK.Mathematics;

[StructLayout(LayoutKind.Sequential)]
public struct Vector3i : IEquatable<Vector3i>
{
	[JsonInclude] public int X;
	[JsonInclude] public int Y;
	[JsonInclude] public int Z;

	public static readonly Vector3i Zero = new(0, 0, 0);

	public Vector3i(int x, int y, int z) { X = x; Y = y; Z = z; }

	public static Vector3i operator -(Vector3i a, Vector3i b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static bool operator ==(Vector3i a, Vector3i b) => a.Equals(b);
	public static bool operator !=(Vector3i a, Vector3i b) => !a.Equals(b);
	public static explicit operator Vector3(Vector3i v) => new(v.X, v.Y, v.Z);

	public bool Equals(Vector3i other) => X == other.X && Y == other.Y && Z == other.Z;
	public override bool Equals(object? obj) => obj is Vector3i v && Equals(v);
	public override int GetHashCode() => HashCode.Combine(X, Y, Z);
	/// <summary>
	/// This stub always separates the components with a comma. OpenTK formats vectors with the
	/// current culture's list separator, so some cultures get different text.
	/// </summary>
	public override string ToString() => $"({X}, {Y}, {Z})";
}
