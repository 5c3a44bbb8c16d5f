// Stands in for OpenTK.Mathematics (written from the project's callers).
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace OpenTK.Mathematics;

[StructLayout(LayoutKind.Sequential)]
public struct Vector4i
{
	[JsonInclude] public int X;
	[JsonInclude] public int Y;
	[JsonInclude] public int Z;
	[JsonInclude] public int W;

	public Vector4i(Vector2i xy, Vector2i zw) { X = xy.X; Y = xy.Y; Z = zw.X; W = zw.Y; }

	public readonly Vector2i Xy => new(X, Y);
	public readonly Vector2i Zw => new(Z, W);
}
