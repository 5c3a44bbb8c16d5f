// Stands in for OpenTK.Mathematics (written from the project's callers).
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace OpenTK.Mathematics;

[StructLayout(LayoutKind.Sequential)]
public struct Vector2d
{
	[JsonInclude] public double X;
	[JsonInclude] public double Y;

	public static readonly Vector2d Zero = new(0, 0);

	public Vector2d(double x, double y) { X = x; Y = y; }
}
