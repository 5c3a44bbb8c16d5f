// Stands in for OpenTK.Mathematics (written from the project's callers).
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace OpenTK.Mathematics;

[StructLayout(LayoutKind.Sequential)]
public struct Vector4
{
	[JsonInclude] public float X;
	[JsonInclude] public float Y;
	[JsonInclude] public float Z;
	[JsonInclude] public float W;

	public Vector4(float value) { X = value; Y = value; Z = value; W = value; }
	public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
	public Vector4(Vector3 v, float w) { X = v.X; Y = v.Y; Z = v.Z; W = w; }
}
