// Stands in for OpenTK.Mathematics (written from the project's callers).
using System.Runtime.InteropServices;

namespace OpenTK.Mathematics;

[StructLayout(LayoutKind.Sequential)]
public struct Vector4i
{
	[System.Text.Json.Serialization.JsonInclude] public int X;
	[System.Text.Json.Serialization.JsonInclude] public int Y;
	[System.Text.Json.Serialization.JsonInclude] public int Z;
	[System.Text.Json.Serialization.JsonInclude] public int W;

	public Vector4i(Vector2i xy, Vector2i zw) { X = xy.X; Y = xy.Y; Z = zw.X; W = zw.Y; }

	public override string ToString() => $"({X}, {Y}, {Z}, {W})";
}
