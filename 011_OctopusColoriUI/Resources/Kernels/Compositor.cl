// Blit* kernels: draw a frame into the monitor's RGBA8 target (Compositor.cs Blit).
// The frame's stored row 0 lands on the first row of its rectangle; the monitor's surface turns
// the picture the right way up for frames stored top-down (Surface.UpsideDown).

constant sampler_t nearest = CLK_NORMALIZED_COORDS_FALSE | CLK_ADDRESS_CLAMP_TO_EDGE | CLK_FILTER_NEAREST;
constant sampler_t linear = CLK_NORMALIZED_COORDS_TRUE | CLK_ADDRESS_CLAMP_TO_EDGE | CLK_FILTER_LINEAR;

#define BLIT_ARGS write_only image2d_t target, int2 offset, int2 lastPos, int2 size, float4 bg, float2 luma, float2 chroma, int orientation

// Outside the frame's rectangle writes the background and returns. Inside, uv is the stored
// frame's position (0-1) under the displayed point: EXIF orientation maps displayed to stored.
#define PROLOGUE int2 p = (int2)(get_global_id(0), get_global_id(1)); \
	if (p.x >= get_image_width(target) || p.y >= get_image_height(target)) return; \
	if (any(p < offset) || any(p >= lastPos)) { write_imagef(target, p, bg); return; } \
	float2 d = (convert_float2(p - offset) + 0.5f) / convert_float2(size); \
	float2 uv = stored(d, orientation);

float2 stored(float2 d, int o)
{
	switch (o)
	{
	case 2: return (float2)(1.0f - d.x, d.y);
	case 3: return 1.0f - d;
	case 4: return (float2)(d.x, 1.0f - d.y);
	case 5: return d.yx;
	case 6: return (float2)(d.y, 1.0f - d.x);
	case 7: return 1.0f - d.yx;
	case 8: return (float2)(1.0f - d.y, d.x);
	default: return d;
	}
}

// Pixel of a plane at a stored position.
int2 texel(float2 uv, image2d_t plane)
{
	int2 dim = get_image_dim(plane);
	return min(convert_int2(uv * convert_float2(dim)), dim - 1);
}

// Chroma position of a luma pixel: halved on each axis where the chroma plane is subsampled.
int2 chromaCoord(int2 s, image2d_t plane, int2 dims)
{
	int2 cd = get_image_dim(plane);
	return min((int2)(cd.x * 2 <= dims.x ? s.x >> 1 : s.x, cd.y * 2 <= dims.y ? s.y >> 1 : s.y), cd - 1);
}

// BT.709 YCbCr at code values normalised by the range args to RGBA.
float4 yuvToRgb(float y, float u, float v, float2 luma, float2 chroma)
{
	y = (y - luma.x) / (luma.y - luma.x);
	u = (u - chroma.x) / (chroma.y - chroma.x) - 0.5f;
	v = (v - chroma.x) / (chroma.y - chroma.x) - 0.5f;
	return (float4)(y + 1.5748f * v, y - 0.1873f * u - 0.4681f * v, y + 1.8556f * u, 1.0f);
}

// One RGBA plane (RGBA8, BGRA8, RGBA16).
kernel void BlitRgbToRgb(BLIT_ARGS, read_only image2d_t rgba)
{
	PROLOGUE
	write_imagef(target, p, (float4)(read_imagef(rgba, linear, uv).xyz, 1.0f));
}

// Y plane and an interleaved UV plane (NV12, P010, P210, P416).
kernel void BlitLumaChromaToRgb(BLIT_ARGS, read_only image2d_t y, read_only image2d_t uv2)
{
	PROLOGUE
	int2 s = texel(uv, y);
	float2 c = read_imagef(uv2, nearest, chromaCoord(s, uv2, get_image_dim(y))).xy;
	write_imagef(target, p, yuvToRgb(read_imagef(y, nearest, s).x, c.x, c.y, luma, chroma));
}

// Y, U and V planes.
kernel void BlitYuvToRgb(BLIT_ARGS, read_only image2d_t y, read_only image2d_t u, read_only image2d_t v)
{
	PROLOGUE
	int2 s = texel(uv, y);
	int2 cs = chromaCoord(s, u, get_image_dim(y));
	write_imagef(target, p, yuvToRgb(read_imagef(y, nearest, s).x, read_imagef(u, nearest, cs).x, read_imagef(v, nearest, cs).x, luma, chroma));
}

// Y210: Y in .x; U in .y of the even pixel, V in .y of the odd pixel.
kernel void BlitYuyvToRgb(BLIT_ARGS, read_only image2d_t yuyv)
{
	PROLOGUE
	int2 s = texel(uv, yuyv);
	float u = read_imagef(yuyv, nearest, (int2)(s.x & ~1, s.y)).y, v = read_imagef(yuyv, nearest, (int2)(s.x | 1, s.y)).y;
	write_imagef(target, p, yuvToRgb(read_imagef(yuyv, nearest, s).x, u, v, luma, chroma));
}

// V216: chroma in .x (U at the even pixel, V at the odd), Y in .y.
kernel void BlitUyvyToRgb(BLIT_ARGS, read_only image2d_t uyvy)
{
	PROLOGUE
	int2 s = texel(uv, uyvy);
	float u = read_imagef(uyvy, nearest, (int2)(s.x & ~1, s.y)).x, v = read_imagef(uyvy, nearest, (int2)(s.x | 1, s.y)).x;
	write_imagef(target, p, yuvToRgb(read_imagef(uyvy, nearest, s).y, u, v, luma, chroma));
}

// Y416: U, Y, V and alpha in .x, .y, .z, .w (as Correction.cl).
kernel void BlitUyvaToRgb(BLIT_ARGS, read_only image2d_t uyva)
{
	PROLOGUE
	float4 c = read_imagef(uyva, nearest, texel(uv, uyva));
	write_imagef(target, p, yuvToRgb(c.y, c.x, c.z, luma, chroma));
}
