namespace Octopus.Colori.GPU;

/// <summary>
/// Pixel format of a GPU image.
/// </summary>
public enum Format
{
	RGBA8_UNorm,
	RGBA8_UNorm_sRGB,
	BGRA8_UNorm_sRGB,
	RGBA16_UNorm,
	Rgba16f,
	Rgba32f,
	R8Unorm,
	RG8Unorm,
	R16Unorm,
	RG16Unorm,
	CompressedRgbaBptcUnsignedFloat
}

/// <summary>
/// Image orientation, numbered as EXIF numbers it; kernels receive the value as an int.
/// </summary>
public enum Orientation
{
	Unknown = 0,
	Normal = 1,
	None = Normal,
	FlipNone = Normal,
	MirroredHorizontalFlip = 2,
	Rotated180 = 3,
	MirroredVerticalFlip = 4,
	MirroredRotated90 = 5,
	Rotated270 = 6,
	MirroredRotated270 = 7,
	Rotated90 = 8
}

public enum TextureFilter
{
	Nearest,
	Linear
}
