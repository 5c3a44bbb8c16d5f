/*
 * Builds a prompt effect's OpenCL kernel from source plus JSON metadata through the Correction's
 * EffectCache. It checks the kernel's argument count, that asking again for the same source
 * returns the same program handle, and that a broken source fails with its build log.
 */
using Octopus.Colori.Core;
using Octopus.Colori.Correction;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Tests.Correction;

/// <summary>
/// A prompt effect's kernel built from source through the EffectCache, as EffectBuilder does.
/// </summary>
public class PromptEffectTests(CorrectionFixture fixture) : IClassFixture<CorrectionFixture>
{
	/// <summary>
	/// Two controls, a slider and a colour, so the kernel takes two arguments after its fixed ones.
	/// </summary>
	private const string Metadata = """
		{"title":"Tint","kernel":"Tint","controls":[
			{"class":"slider","id":"amount","label":"Amount","min":0,"max":1,"default":0.5},
			{"class":"color","id":"colour","label":"Colour","default":"#FF8000"}]}
		""";

	private const string Source = """
		kernel void Tint(read_only image2d_t in, write_only image2d_t out, float time, uint frame, float duration, float amount, float4 colour)
		{
			int2 p = (int2)(get_global_id(0), get_global_id(1));
			write_imagef(out, p, mix(read_imagef(in, CLK_NORMALIZED_COORDS_FALSE | CLK_FILTER_NEAREST, p), colour, amount));
		}
		""";

	[Fact]
	public void KernelIsBuiltWithAnArgumentPerControl()
	{
		var source = new EffectSource(Api.OpenCL, Source, Metadata);
		var result = fixture.Correction.EffectCache.ProgramForSource(source, _ => { });
		Assert.Equal(Error.None, result.Error);
		var program = fixture.Correction.EffectCache.Program(result.Value!.Value)!;
		Assert.Equal(["Tint"], program.Functions);
		// The kernel's first five arguments are in, out, time, frame and duration, and each
		// control adds one, so Tint takes 5 + 2 = 7.
		Assert.Equal(5 + source.ParseMetadata().Controls.Count, (int)program.ArgumentCount(program.Functions[0]));
		// The same source is built once.
		Assert.Equal(result.Value, fixture.Correction.EffectCache.ProgramForSource(source, _ => { }).Value);
	}

	[Fact]
	public void BrokenSourceReportsItsBuildLog()
	{
		// Two edits, an unknown function and a stray identifier, stop the source compiling.
		var source = new EffectSource(Api.OpenCL, Source.Replace("mix(", "mixx(").Replace("int2 p", "int2 p undeclared"), Metadata);
		var result = fixture.Correction.EffectCache.ProgramForSource(source, _ => { });
		Assert.Equal(Error.ComputeProgramBuildFailed, result.Error);
		Assert.Null(result.Value);
		Assert.Contains("error", result.Information);
	}
}
