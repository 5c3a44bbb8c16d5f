// TransferRgbTo* kernels: resample an RGBA frame to the output size and write it in the output's planes (Correction.cs Transfer).
// Each work item writes one block: 2x2 pixels for 4:2:0, 2x1 for 4:2:2 and UYVY, else one pixel.

constant sampler_t linear = CLK_NORMALIZED_COORDS_TRUE | CLK_ADDRESS_CLAMP_TO_EDGE | CLK_FILTER_LINEAR;

#define ARGS read_only image2d_t in, float2 luma, float2 chroma, int2 outDims
#define BLOCK(w, h) int2 b = (int2)(get_global_id(0), get_global_id(1)); \
	int2 p = b * (int2)(w, h); \
	if (p.x + w > outDims.x || p.y + h > outDims.y) return;

// The input at the centre of output pixel p.
float4 sample(read_only image2d_t in, int2 p, int2 outDims)
{
	return read_imagef(in, linear, (convert_float2(p) + 0.5f) / convert_float2(outDims));
}

// RGB to BT.709 YCbCr, each 0-1 with chroma centred on 0.5 (the inverse of Core/Maths/Color/Yuv.cs).
float3 toYuv(float3 c)
{
	float y = dot(c, (float3)(0.2126f, 0.7152f, 0.0722f));
	return (float3)(y, (c.z - y) / 1.8556f + 0.5f, (c.x - y) / 1.5748f + 0.5f);
}

// Normalised YCbCr to stored values in the output's range.
float3 toRange(float3 yuv, float2 luma, float2 chroma)
{
	return (float3)(luma.x, chroma.x, chroma.x) + yuv * (float3)(luma.y - luma.x, chroma.y - chroma.x, chroma.y - chroma.x);
}

// Writes the Y of a w x h block from p and returns its average Cb/Cr, stored values in range.
float2 lumaBlock(read_only image2d_t in, write_only image2d_t y, int2 p, int w, int h, float2 luma, float2 chroma, int2 outDims)
{
	float2 uv = 0.0f;
	for (int j = 0; j < h; j++)
		for (int i = 0; i < w; i++)
		{
			float3 c = toRange(toYuv(sample(in, p + (int2)(i, j), outDims).xyz), luma, chroma);
			write_imagef(y, p + (int2)(i, j), (float4)(c.x, 0.0f, 0.0f, 1.0f));
			uv += c.yz;
		}
	return uv / (float)(w * h);
}

kernel void TransferRgbToYuv420(ARGS, write_only image2d_t y, write_only image2d_t u, write_only image2d_t v)
{
	BLOCK(2, 2)
	float2 uv = lumaBlock(in, y, p, 2, 2, luma, chroma, outDims);
	write_imagef(u, b, (float4)(uv.x, 0.0f, 0.0f, 1.0f));
	write_imagef(v, b, (float4)(uv.y, 0.0f, 0.0f, 1.0f));
}

kernel void TransferRgbToLumaChroma420(ARGS, write_only image2d_t y, write_only image2d_t uv)
{
	BLOCK(2, 2)
	write_imagef(uv, b, (float4)(lumaBlock(in, y, p, 2, 2, luma, chroma, outDims), 0.0f, 1.0f));
}

kernel void TransferRgbToYuv422(ARGS, write_only image2d_t y, write_only image2d_t u, write_only image2d_t v)
{
	BLOCK(2, 1)
	float2 uv = lumaBlock(in, y, p, 2, 1, luma, chroma, outDims);
	write_imagef(u, b, (float4)(uv.x, 0.0f, 0.0f, 1.0f));
	write_imagef(v, b, (float4)(uv.y, 0.0f, 0.0f, 1.0f));
}

kernel void TransferRgbToLumaChroma422(ARGS, write_only image2d_t y, write_only image2d_t uv)
{
	BLOCK(2, 1)
	write_imagef(uv, b, (float4)(lumaBlock(in, y, p, 2, 1, luma, chroma, outDims), 0.0f, 1.0f));
}

// V216: chroma in .x (U at the even pixel, V at the odd), Y in .y.
kernel void TransferRgbToUyvy(ARGS, write_only image2d_t uyvy)
{
	BLOCK(2, 1)
	float3 c0 = toRange(toYuv(sample(in, p, outDims).xyz), luma, chroma);
	float3 c1 = toRange(toYuv(sample(in, p + (int2)(1, 0), outDims).xyz), luma, chroma);
	float2 uv = (c0.yz + c1.yz) * 0.5f;
	write_imagef(uyvy, p, (float4)(uv.x, c0.x, 0.0f, 1.0f));
	write_imagef(uyvy, p + (int2)(1, 0), (float4)(uv.y, c1.x, 0.0f, 1.0f));
}

// Y416: U, Y, V and alpha in .x, .y, .z, .w (as Frame.ReadPixel).
kernel void TransferRgbToUyva(ARGS, write_only image2d_t uyva)
{
	BLOCK(1, 1)
	float4 c = sample(in, p, outDims);
	float3 yuv = toRange(toYuv(c.xyz), luma, chroma);
	write_imagef(uyva, p, (float4)(yuv.y, yuv.x, yuv.z, c.w));
}

kernel void TransferRgbToLumaChroma444(ARGS, write_only image2d_t y, write_only image2d_t uv)
{
	BLOCK(1, 1)
	write_imagef(uv, p, (float4)(lumaBlock(in, y, p, 1, 1, luma, chroma, outDims), 0.0f, 1.0f));
}

// RGBA8, BGRA8 (the image's channel order swaps) and RGBA16: resampled as is.
kernel void TransferRgbToRgb(ARGS, write_only image2d_t out)
{
	BLOCK(1, 1)
	write_imagef(out, p, sample(in, p, outDims));
}
