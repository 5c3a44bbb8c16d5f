// Vectorscope kernels (Vectorscope.cs Process): a histogram of BT.709 Cb (across) and Cr (up)
// over a dims square centred on neutral, drawn into RGBA8.

constant sampler_t nearest = CLK_NORMALIZED_COORDS_FALSE | CLK_ADDRESS_CLAMP_TO_EDGE | CLK_FILTER_NEAREST;

kernel void VectorscopeResetRgb(int2 dims, global uint* h)
{
	h[get_global_id(1) * dims.x + get_global_id(0)] = 0;
}

// One work item per pixel; the orientation does not move colours.
kernel void VectorscopeAccumulateRgb(int2 frameDims, float2 bounds, int orientation, read_only image2d_t src, int2 dims, global uint* h)
{
	int2 p = (int2)(get_global_id(0), get_global_id(1));
	float3 c = clamp((read_imagef(src, nearest, p).xyz - bounds.x) / (bounds.y - bounds.x), 0.0f, 1.0f);
	float y = dot(c, (float3)(0.2126f, 0.7152f, 0.0722f));
	float2 cbcr = (float2)((c.z - y) / 1.8556f, (y - c.x) / 1.5748f);
	int2 q = convert_int2((cbcr + 0.5f) * convert_float2(dims - 1) + 0.5f);
	atomic_inc(&h[q.y * dims.x + q.x]);
}

kernel void VectorscopeFormatRgbx(global uint* h, int scale, write_only image2d_t out, int2 dims)
{
	int2 p = (int2)(get_global_id(0), get_global_id(1));
	float v = min((float)h[p.y * dims.x + p.x] / scale, 1.0f);
	write_imagef(out, p, (float4)(v, v, v, 1.0f));
}
