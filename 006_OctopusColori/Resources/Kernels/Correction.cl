// Correct* kernels: decode a frame's planes to RGB, grade in linear light and write RGBA (Correction.cs Apply).
// Built twice: plain and with -D LUT (a 3D LUT image as the last argument).

typedef struct { float4 r0, r1, r2; } mat3;

constant sampler_t nearest = CLK_NORMALIZED_COORDS_FALSE | CLK_ADDRESS_CLAMP_TO_EDGE | CLK_FILTER_NEAREST;
#ifdef LUT
constant sampler_t linear = CLK_NORMALIZED_COORDS_TRUE | CLK_ADDRESS_CLAMP_TO_EDGE | CLK_FILTER_LINEAR;
#define LUT_ARG , read_only image3d_t lut
#define LUT_PASS , lut
#else
#define LUT_ARG
#define LUT_PASS
#endif

// Arguments after the planes, in the order Correction.Apply sets them.
#define GRADE_ARGS int gammaSpace, float3 lumaWeights, float3 chromaWeights, float gain, float contrast, float whites, \
	float highlights, float shadows, float blacks, mat3 temperature, int temperatureEnabled LUT_ARG
#define GRADE_PASS gammaSpace, lumaWeights, chromaWeights, gain, contrast, whites, highlights, shadows, blacks, temperature, temperatureEnabled LUT_PASS
#define PROLOGUE int2 p = (int2)(get_global_id(0), get_global_id(1)); \
	if (p.x >= dims.x || p.y >= dims.y) return; \
	int2 s = (int2)(p.x, upsideDown ? dims.y - 1 - p.y : p.y);

// Encoded value to linear light, per channel, as Core/Maths/Color/Linearize.cs.
float decode(float x, int g)
{
	switch (g)
	{
	case 0: return x > 0.08124286f ? pow((x + 0.0992968f) / 1.0992968f, 1.0f / 0.45f) : x / 4.5f;
	case 1: return clamp((x <= 0.5f ? 4.0f * x * x : exp((x - 0.5599107f) / 0.17883277f) + 0.28466892f) / 1.1088f, 0.0f, 12.0f);
	case 2: return x > 0.04045f ? pow((x + 0.055f) / 1.055f, 2.4f) : x / 12.92f;
	case 3: return x > 0.14965783f ? (exp10((x - 0.385537f) / 0.24719f) - 0.052272f) / 5.555556f : (x - 0.092809f) / 5.367655f;
	case 4: return (x < 0.0f ? x / 15.1927f : (exp10(x / 0.224282f) - 1.0f) / 155.97533f) - 0.01f;
	case 5: return x > 0.13388378f ? exp((x - 0.5300133f) / 0.08692876f) - 0.0054940726f : (x - 0.09246575f) / 8.283606f;
	case 6: return x >= 0.16736099f ? exp10((x * 1023.0f - 420.0f) / 261.5f) * 0.19000001f - 0.01f : (x * 1023.0f - 95.0f) * 0.01125f / 76.2103f;
	case 7: return (x < 0.092864126f ? 1.0f - exp10((0.092864126f - x) / 0.24136077f) : exp10((x - 0.092864126f) / 0.24136077f) - 1.0f) / 87.09937f;
	case 8: return x > 0.14f ? (exp10(3.89616f * x - 2.27752f) - 0.0108f) / 0.9892f : (x - 0.0929f) / 6.025f;
	case 9: return x >= 0.181f ? exp10((x - 0.598206f) / 0.241514f) - 0.00873f : (x - 0.125f) / 5.6f;
	case 10: return x >= 0.44183773f ? exp((x - 0.6050831f) / 0.14662756f) : pown(x / 0.6353861f, 3) - 0.0075f;
	case 11: return x > 0.15525115f ? exp2(x * 17.52f - 9.72f) : (x - 0.07290553f) / 10.540237f;
	case 12: return x > 0.060234737f ? exp((x - 0.67230934f) / 0.18644202f) - 0.032518484f : (x - 0.03538815f) / 4.9693403f;
	default: return x;
	}
}

// Linear light back to the encoded value: the inverse of decode, branch chosen by the linear value.
float encode(float l, int g)
{
	switch (g)
	{
	case 0: return l >= 0.01805397f ? 1.0992968f * pow(l, 0.45f) - 0.0992968f : l * 4.5f;
	case 1: l *= 1.1088f; return l <= 1.0f ? 0.5f * sqrt(max(l, 0.0f)) : 0.17883277f * log(l - 0.28466892f) + 0.5599107f;
	case 2: return l > 0.0031308f ? 1.055f * pow(l, 1.0f / 2.4f) - 0.055f : l * 12.92f;
	case 3: return l > 0.010591f ? 0.385537f + 0.24719f * log10(5.555556f * l + 0.052272f) : l * 5.367655f + 0.092809f;
	case 4: l += 0.01f; return l < 0.0f ? l * 15.1927f : 0.224282f * log10(l * 155.97533f + 1.0f);
	case 5: return l >= 0.005f ? 0.08692876f * log(l + 0.0054940726f) + 0.5300133f : l * 8.283606f + 0.09246575f;
	case 6: return (l >= 0.01125f ? 420.0f + log10((l + 0.01f) / 0.19000001f) * 261.5f : l * 76.2103f / 0.01125f + 95.0f) / 1023.0f;
	case 7: return l < 0.0f ? 0.092864126f - 0.24136077f * log10(1.0f - l * 87.09937f) : 0.092864126f + 0.24136077f * log10(l * 87.09937f + 1.0f);
	case 8: return l > 0.0078125f ? (log10(l * 0.9892f + 0.0108f) + 2.27752f) / 3.89616f : l * 6.025f + 0.0929f;
	case 9: return l >= 0.01f ? 0.241514f * log10(l + 0.00873f) + 0.598206f : l * 5.6f + 0.125f;
	case 10: return l >= 0.3287600f ? 0.6050831f + 0.14662756f * log(l) : 0.6353861f * cbrt(l + 0.0075f);
	case 11: return l > 0.0078125f ? (log2(l) + 9.72f) / 17.52f : l * 10.540237f + 0.07290553f;
	case 12: return l >= 0.004999977f ? 0.18644202f * log(l + 0.032518484f) + 0.67230934f : l * 4.9693403f + 0.03538815f;
	default: return l;
	}
}

// BT.709 YCbCr (each 0-1, chroma centred on 0.5) to RGB, as Core/Maths/Color/Yuv.cs.
float3 toRgb(float y, float u, float v)
{
	u -= 0.5f;
	v -= 0.5f;
	return (float3)(y + 1.5748f * v, y - 0.1873f * u - 0.4681f * v, y + 1.8556f * u);
}

float3 yuvToRgb(float y, float u, float v, float2 luma, float2 chroma)
{
	return toRgb((y - luma.x) / (luma.y - luma.x), (u - chroma.x) / (chroma.y - chroma.x), (v - chroma.x) / (chroma.y - chroma.x));
}

// Chroma position of a luma pixel: halved on each axis where the chroma plane is subsampled.
int2 chromaCoord(int2 s, image2d_t plane, int2 dims)
{
	int2 cd = get_image_dim(plane);
	return min((int2)(cd.x * 2 <= dims.x ? s.x >> 1 : s.x, cd.y * 2 <= dims.y ? s.y >> 1 : s.y), cd - 1);
}

// Grades an encoded colour and writes it. Every control at its default leaves the colour as it is.
void grade(write_only image2d_t out, int2 p, float3 c, float alpha, GRADE_ARGS)
{
	if (gain != 1.0f || contrast != 0.0f || whites != 0.0f || highlights != 0.0f || shadows != 0.0f || blacks != 0.0f || temperatureEnabled)
	{
		float3 l = (float3)(decode(c.x, gammaSpace), decode(c.y, gammaSpace), decode(c.z, gammaSpace)) * gain;
		if (temperatureEnabled)
			l = (float3)(dot(temperature.r0.xyz, l), dot(temperature.r1.xyz, l), dot(temperature.r2.xyz, l));
		// Contrast: slope in log space around mid grey (18 % of the space's white).
		float3 pivot = max(0.18f * chromaWeights, 1e-4f);
		if (contrast != 0.0f)
			l = copysign(pivot * pow(fabs(l) / pivot, 1.0f + contrast), l);
		// Tone: gains in stops weighted by the luminance's distance from mid grey, plus a black offset.
		float stops = log2(max(dot(lumaWeights, l), 1e-6f) / 0.18f);
		float tone = shadows * exp(-0.5f * (stops + 2.0f) * (stops + 2.0f))
			+ highlights * exp(-0.5f * (stops - 1.5f) * (stops - 1.5f))
			+ whites * smoothstep(0.5f, 3.0f, stops);
		l = l * exp2(tone) + blacks * (1.0f - smoothstep(-5.0f, -1.5f, stops)) * chromaWeights;
		c = (float3)(encode(l.x, gammaSpace), encode(l.y, gammaSpace), encode(l.z, gammaSpace));
	}
#ifdef LUT
	// Texel centres: an N-cube maps 0 to texel 0 and 1 to texel N-1.
	float4 n = convert_float4(get_image_dim(lut));
	c = read_imagef(lut, linear, (float4)((clamp(c, 0.0f, 1.0f) * (n.xyz - 1.0f) + 0.5f) / n.xyz, 0.0f)).xyz;
#endif
	write_imagef(out, p, (float4)(c, alpha));
}

// One RGBA plane (RGBA8, BGRA8, RGBA16).
kernel void CorrectRgb(write_only image2d_t out, int2 dims, float2 luma, float2 chroma, int upsideDown,
	read_only image2d_t rgba, GRADE_ARGS)
{
	PROLOGUE
	float4 c = read_imagef(rgba, nearest, s);
	grade(out, p, c.xyz, c.w, GRADE_PASS);
}

// Y plane and an interleaved UV plane (NV12, P010, P210, P416).
kernel void CorrectLumaChroma(write_only image2d_t out, int2 dims, float2 luma, float2 chroma, int upsideDown,
	read_only image2d_t y, read_only image2d_t uv, GRADE_ARGS)
{
	PROLOGUE
	float2 c = read_imagef(uv, nearest, chromaCoord(s, uv, dims)).xy;
	grade(out, p, yuvToRgb(read_imagef(y, nearest, s).x, c.x, c.y, luma, chroma), 1.0f, GRADE_PASS);
}

// Y, U and V planes (YUV420P, YUV422P, YUV420P10, YUV422P10, YUV444P12).
kernel void CorrectYuv(write_only image2d_t out, int2 dims, float2 luma, float2 chroma, int upsideDown,
	read_only image2d_t y, read_only image2d_t u, read_only image2d_t v, GRADE_ARGS)
{
	PROLOGUE
	int2 cs = chromaCoord(s, u, dims);
	grade(out, p, yuvToRgb(read_imagef(y, nearest, s).x, read_imagef(u, nearest, cs).x, read_imagef(v, nearest, cs).x, luma, chroma), 1.0f, GRADE_PASS);
}

// Y210: Y in .x; U in .y of the even pixel, V in .y of the odd pixel.
kernel void CorrectYuyv(write_only image2d_t out, int2 dims, float2 luma, float2 chroma, int upsideDown,
	read_only image2d_t yuyv, GRADE_ARGS)
{
	PROLOGUE
	float u = read_imagef(yuyv, nearest, (int2)(s.x & ~1, s.y)).y, v = read_imagef(yuyv, nearest, (int2)(s.x | 1, s.y)).y;
	grade(out, p, yuvToRgb(read_imagef(yuyv, nearest, s).x, u, v, luma, chroma), 1.0f, GRADE_PASS);
}

// V216: chroma in .x (U at the even pixel, V at the odd), Y in .y.
kernel void CorrectUyvy(write_only image2d_t out, int2 dims, float2 luma, float2 chroma, int upsideDown,
	read_only image2d_t uyvy, GRADE_ARGS)
{
	PROLOGUE
	float u = read_imagef(uyvy, nearest, (int2)(s.x & ~1, s.y)).x, v = read_imagef(uyvy, nearest, (int2)(s.x | 1, s.y)).x;
	grade(out, p, yuvToRgb(read_imagef(uyvy, nearest, s).y, u, v, luma, chroma), 1.0f, GRADE_PASS);
}

// Y416: U, Y, V and alpha in .x, .y, .z, .w (as Frame.ReadPixel).
kernel void CorrectUyva(write_only image2d_t out, int2 dims, float2 luma, float2 chroma, int upsideDown,
	read_only image2d_t uyva, GRADE_ARGS)
{
	PROLOGUE
	float4 c = read_imagef(uyva, nearest, s);
	grade(out, p, yuvToRgb(c.y, c.x, c.z, luma, chroma), c.w, GRADE_PASS);
}
