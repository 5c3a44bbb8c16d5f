// Waveform kernels (Waveform.cs Process): one histogram per channel of dims.x columns (the
// displayed frame's width) by dims.y levels, the highest level in row 0, drawn into RGBA8.

constant sampler_t nearest = CLK_NORMALIZED_COORDS_FALSE | CLK_ADDRESS_CLAMP_TO_EDGE | CLK_FILTER_NEAREST;

kernel void WaveformResetRgb(int2 dims, global uint* h0, global uint* h1, global uint* h2)
{
	int i = get_global_id(1) * dims.x + get_global_id(0);
	h0[i] = h1[i] = h2[i] = 0;
}

// Displayed x (0-1) of a stored position (0-1) under the EXIF orientation.
float displayedX(float2 s, int o)
{
	return o == 5 || o == 8 ? s.y : o == 6 || o == 7 ? 1.0f - s.y : o == 2 || o == 3 ? 1.0f - s.x : s.x;
}

// One work item per 2x2 block of the stored frame, reading its top-left pixel and counting it in
// every column its block covers when displayed, so that no column is left empty.
kernel void WaveformAccumulateRgb(int2 halfDims, float2 bounds, int orientation, read_only image2d_t src, int2 dims,
	global uint* h0, global uint* h1, global uint* h2)
{
	int2 p = (int2)(get_global_id(0), get_global_id(1));
	float2 h = convert_float2(halfDims);
	float a = displayedX(convert_float2(p) / h, orientation), b = displayedX(convert_float2(p + 1) / h, orientation);
	int first = (int)(fmin(a, b) * dims.x), last = min(max(first + 1, (int)(fmax(a, b) * dims.x)), dims.x);
	float3 c = clamp((read_imagef(src, nearest, p * 2).xyz - bounds.x) / (bounds.y - bounds.x), 0.0f, 1.0f);
	int3 row = dims.y - 1 - convert_int3(c * (dims.y - 1) + 0.5f);
	for (int column = first; column < last; column++)
	{
		atomic_inc(&h0[row.x * dims.x + column]);
		atomic_inc(&h1[row.y * dims.x + column]);
		atomic_inc(&h2[row.z * dims.x + column]);
	}
}

// The three channels over each other in their colours.
kernel void WaveformFormatRgbx(global uint* h0, global uint* h1, global uint* h2, int scale, write_only image2d_t out, int2 dims)
{
	int2 p = (int2)(get_global_id(0), get_global_id(1));
	int i = p.y * dims.x + p.x;
	write_imagef(out, p, (float4)(min((float3)(h0[i], h1[i], h2[i]) / scale, 1.0f), 1.0f));
}

// Parade: channel ch in its third of the width, three histogram columns per output column.
kernel void WaveformChannelFormatRgbx(global uint* h, int scale, int ch, write_only image2d_t out, int2 dims)
{
	int2 p = (int2)(get_global_id(0), get_global_id(1));
	int i = p.y * dims.x + p.x * 3;
	float v = min((h[i] + h[i + 1] + h[i + 2]) / (3.0f * scale), 1.0f);
	write_imagef(out, (int2)(ch * (dims.x / 3) + p.x, p.y), (float4)(ch == 0 ? v : 0.0f, ch == 1 ? v : 0.0f, ch == 2 ? v : 0.0f, 1.0f));
}
