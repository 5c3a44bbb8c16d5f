/*
 * Holds one image plane's raw bytes together with its row stride.
 */
namespace Octopus.Colori.Core;

public struct ImagePlane
{
	public byte[] Data { get; private set; }
	public uint Stride { get; private set; }

	public ImagePlane(byte[] data, uint stride)
	{
		Data = data;
		Stride = stride;
	}
}
