// Stands in for OpenTK.Mathematics (written from the project's callers).
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace OpenTK.Mathematics;

[StructLayout(LayoutKind.Sequential)]
public struct Matrix3 : IEquatable<Matrix3>
{
	[JsonInclude] public Vector3 Row0;
	[JsonInclude] public Vector3 Row1;
	[JsonInclude] public Vector3 Row2;

	public static readonly Matrix3 Identity = new(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));

	public Matrix3(Vector3 row0, Vector3 row1, Vector3 row2) { Row0 = row0; Row1 = row1; Row2 = row2; }

	private readonly Vector3 Column0 => new(Row0.X, Row1.X, Row2.X);
	private readonly Vector3 Column1 => new(Row0.Y, Row1.Y, Row2.Y);
	private readonly Vector3 Column2 => new(Row0.Z, Row1.Z, Row2.Z);

	public static Matrix3 operator *(Matrix3 a, Matrix3 b) => new(
		new Vector3(Vector3.Dot(a.Row0, b.Column0), Vector3.Dot(a.Row0, b.Column1), Vector3.Dot(a.Row0, b.Column2)),
		new Vector3(Vector3.Dot(a.Row1, b.Column0), Vector3.Dot(a.Row1, b.Column1), Vector3.Dot(a.Row1, b.Column2)),
		new Vector3(Vector3.Dot(a.Row2, b.Column0), Vector3.Dot(a.Row2, b.Column1), Vector3.Dot(a.Row2, b.Column2)));
	public static Vector3 operator *(Matrix3 m, Vector3 v) => new(Vector3.Dot(m.Row0, v), Vector3.Dot(m.Row1, v), Vector3.Dot(m.Row2, v));
	public static bool operator ==(Matrix3 a, Matrix3 b) => a.Equals(b);
	public static bool operator !=(Matrix3 a, Matrix3 b) => !a.Equals(b);

	public bool Equals(Matrix3 other) => Row0 == other.Row0 && Row1 == other.Row1 && Row2 == other.Row2;
	public override bool Equals(object? obj) => obj is Matrix3 m && Equals(m);
	public override int GetHashCode() => HashCode.Combine(Row0, Row1, Row2);
}
