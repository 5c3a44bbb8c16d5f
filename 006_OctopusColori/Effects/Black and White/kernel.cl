__constant sampler_t smp = CLK_NORMALIZED_COORDS_FALSE | CLK_ADDRESS_CLAMP_TO_EDGE | CLK_FILTER_NEAREST;

__kernel void black_and_white(read_only image2d_t in, write_only image2d_t out, float time, uint frame, float duration, float strength)
{
	int2 p = (int2)(get_global_id(0), get_global_id(1));
	if (p.x >= get_image_width(out) || p.y >= get_image_height(out)) return;
	float4 px = read_imagef(in, smp, p);
	float luma = dot(px.xyz, (float3)(0.2126f, 0.7152f, 0.0722f));
	write_imagef(out, p, (float4)(mix(px.xyz, (float3)(luma), strength), px.w));
}
