__constant sampler_t smp = CLK_NORMALIZED_COORDS_FALSE | CLK_ADDRESS_CLAMP_TO_EDGE | CLK_FILTER_NEAREST;

__kernel void vignette(read_only image2d_t in, write_only image2d_t out, float time, uint frame, float duration, float amount, float radius)
{
	int2 p = (int2)(get_global_id(0), get_global_id(1));
	int2 size = (int2)(get_image_width(out), get_image_height(out));
	if (p.x >= size.x || p.y >= size.y) return;
	float4 px = read_imagef(in, smp, p);
	float2 d = ((float2)(p.x, p.y) + 0.5f) / (float2)(size.x, size.y) - 0.5f;
	float fall = smoothstep(radius, radius + 0.5f, length(d) * 1.4142f);
	write_imagef(out, p, (float4)(px.xyz * (1.0f - amount * fall), px.w));
}
