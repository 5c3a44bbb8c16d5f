/*
 * Applies corrections to small GPU pictures and compares the pixels read back. With defaults the
 * output must equal the input, and exposure must scale linear light. Temperature must tint a grey,
 * and a hand-written cube LUT must apply. A LUT baked from a state must reproduce the direct
 * correction, including through two custom kernels. Each test builds a new State and changes it
 * only through ApplyChange. It then makes an input from Colour or a constant, applies the
 * correction through the shared fixture, and reads the floats back.
 */
using OpenTK.Mathematics;
using Octopus.Colori.Core;
using Octopus.Colori.Core.IO.Lut;
using Octopus.Colori.Core.Maths.Color;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.GPU.Compute;
using State = Octopus.Colori.Correction.State;

namespace Octopus.Colori.Tests.Correction;

/// <summary>
/// Correction.Apply on the PoCL device: the Correct* kernels with the state the UI's changes make.
/// </summary>
public class CorrectionTests(CorrectionFixture fixture) : IClassFixture<CorrectionFixture>
{
	/// <summary>
	/// Eight by four keeps x in 0 to 7 and y in 0 to 3. So Colour stays within 0.1 to 0.38 red, 0.2
	/// to 0.35 green and 0.24 to 0.45 blue.
	/// </summary>
	private static readonly Vector2i Size = new(8, 4);

	// A spread of mid-range colours, none clipped by doubling linear light.
	private static Vector3 Colour(int x, int y) => new(0.1f + 0.04f * x, 0.2f + 0.05f * y, 0.45f - 0.03f * x);

	/// <summary>
	/// Looks the control up by id and casts it to a range control, which throws if it is not one.
	/// It then records a change from the control's current value to the new one.
	/// </summary>
	private static void Modify(IState state, InternalEffect effect, string control, float value)
	{
		var slider = (IRangeControl)effect.ControlById(control)!;
		state.ApplyChange(new ModifyEffect(effect, slider, slider.Value, value));
	}

	[Theory]
	[InlineData(PixelFormat.RGBA16, PixelFormat.RGBA16, Intent.Playback, GammaSpace.Rec709)]
	[InlineData(PixelFormat.RGBA8, PixelFormat.RGBA8, Intent.Playback, GammaSpace.sRGB)]
	[InlineData(PixelFormat.RGBA16, PixelFormat.RGBA32F, Intent.Publish, GammaSpace.LogC3)]
	public void DefaultsReturnTheInput(PixelFormat inFormat, PixelFormat outFormat, Intent intent, GammaSpace gamma)
	{
		using var input = fixture.Picture(inFormat, Size, gamma, Colour);
		using var output = fixture.Apply(new State(), input, outFormat, intent);
		// A default State must change no channel by 1e-4 or more, across each format and intent
		// pair.
		Assert.True(CorrectionFixture.MaxRgbDifference(fixture.Read(input), fixture.Read(output)) < 1e-4f);
	}

	[Theory]
	[InlineData(GammaSpace.Rec709)]
	[InlineData(GammaSpace.sRGB)]
	[InlineData(GammaSpace.LogC3)]
	[InlineData(GammaSpace.SLog3)]
	[InlineData(GammaSpace.ACEScct)]
	public void ExposurePlusOneDoublesLinearLight(GammaSpace gamma)
	{
		// Picks the decoder for the test's own gamma so that the ratio is taken in linear light;
		// any other case falls to ACEScct.
		Func<Vector3, Vector3> linear = gamma switch
		{
			GammaSpace.Rec709 => Linearize.From709,
			GammaSpace.sRGB => Linearize.FromSRGB,
			GammaSpace.LogC3 => Linearize.FromLogC3,
			GammaSpace.SLog3 => Linearize.FromSLog3,
			_ => Linearize.FromACEScct
		};
		var state = new State();
		Modify(state, state.Exposure, "exposure", 1);
		using var input = fixture.Picture(PixelFormat.RGBA16, Size, gamma, Colour);
		using var output = fixture.Apply(state, input, PixelFormat.RGBA32F, Intent.Publish);
		var (before, after) = (fixture.Read(input), fixture.Read(output));
		// Steps four floats per pixel and skips alpha. Every RGB ratio must be 2 within half a
		// percent, so for example 0.18 linear must become 0.36.
		for (var i = 0; i < before.Length; i += 4)
		{
			var ratio = linear(new Vector3(after[i], after[i + 1], after[i + 2])) / linear(new Vector3(before[i], before[i + 1], before[i + 2]));
			foreach (var r in new[] { ratio.X, ratio.Y, ratio.Z })
				Assert.InRange(r, 1.99f, 2.01f);
		}
	}

	[Theory]
	[InlineData(50)]
	[InlineData(-50)]
	public void TemperatureShiftsTheWhitePoint(float temperature)
	{
		var state = new State();
		Modify(state, state.Temperature, "temperature", temperature);
		// Every input pixel is the same grey, so any pixel read back shows the shift from
		// temperature alone.
		using var input = fixture.Picture(PixelFormat.RGBA16, Size, GammaSpace.Rec709, (_, _) => new Vector3(0.5f));
		using var output = fixture.Apply(state, input);
		var grey = output.ReadPixel(new Vector2i(3, 2), fixture.Queue, null);
		// Warmer (positive) is redder and less blue; cooler the other way.
		Assert.True(Math.Sign(grey.R - 0.5f) == Math.Sign(temperature) && Math.Sign(0.5f - grey.B) == Math.Sign(temperature), $"{grey.R} {grey.G} {grey.B}");
	}

	[Fact]
	public void CustomLutApplies()
	{
		// out = (b, r, 1 - g): multilinear, so trilinear lookup reproduces it exactly.
		var path = Path.Combine(fixture.Application.LocalApplicationDataPath.LocalPath, "swap.cube");
		// Entries run with red fastest, then green, then blue, and each line is the output for the
		// inputs r/3, g/3 and b/3. For example, r = 3 with g = b = 0 writes 0 1 1.
		var lines = new List<string> { "TITLE \"Swap\"", "LUT_3D_SIZE 4" };
		for (var b = 0; b < 4; b++)
			for (var g = 0; g < 4; g++)
				for (var r = 0; r < 4; r++)
					lines.Add(FormattableString.Invariant($"{b / 3f} {r / 3f} {1 - g / 3f}"));
		File.WriteAllLines(path, lines);

		var state = new State();
		state.ApplyChange(new ChangeLut(Lut.Custom, new Uri(path)));
		using var input = fixture.Picture(PixelFormat.RGBA16, Size, GammaSpace.Rec709, Colour);
		using var output = fixture.Apply(state, input);
		// The loaded cube must be held on the compute side as a 3D image.
		Assert.IsAssignableFrom<IImage3D>(fixture.Correction.LutLibrary.CustomLut(new Uri(path))!.ComputeImage);
		// Maps each RGBA pixel p to (p.b, p.r, 1 - p.g, p.a), the same rule the cube encodes,
		// using the input's own floats.
		var expected = fixture.Read(input).Chunk(4).SelectMany(p => new[] { p[2], p[0], 1 - p[1], p[3] }).ToArray();
		Assert.True(CorrectionFixture.MaxRgbDifference(expected, fixture.Read(output)) < 2e-3f);
	}

	[Fact]
	public void CreatedLutReproducesTheCorrection()
	{
		var state = new State();
		Modify(state, state.Exposure, "exposure", 0.5f);
		Modify(state, state.Exposure, "contrast", 20);
		Modify(state, state.Temperature, "temperature", 30);
		using var input = fixture.Picture(PixelFormat.RGBA16, Size, GammaSpace.Rec709, Colour);
		using var corrected = fixture.Apply(state, input);
		// The correction must move some channel by more than 0.05, or the comparison with the LUT
		// below would pass for any LUT.
		Assert.True(CorrectionFixture.MaxRgbDifference(fixture.Read(input), fixture.Read(corrected)) > 0.05f);

		// The baked LUT is written to a cube file and then disposed; the second state loads it
		// back by its Uri.
		var lut = fixture.Correction.CreateLut("Grade", state, fixture.Queue);
		Assert.Equal(Error.None, lut.Error);
		var cube = new Uri(Path.Combine(fixture.Application.LocalApplicationDataPath.LocalPath, "Grade.cube"));
		Assert.Equal(Error.None, lut.Value.Serialize(cube, fixture.Queue));
		lut.Value.Dispose();

		var viaLut = new State();
		viaLut.ApplyChange(new ChangeLut(Lut.Custom, cube));
		using var output = fixture.Apply(viaLut, input);
		// The looser 5e-3 allows for the LUT interpolating between grid points instead of
		// computing each pixel.
		Assert.True(CorrectionFixture.MaxRgbDifference(fixture.Read(corrected), fixture.Read(output)) < 5e-3f);
	}

	[Fact]
	public void LutIsCreatedThroughTwoEffects()
	{
		// The kernel reads each pixel unfiltered at integer coordinates and writes 1 - rgb with
		// alpha kept. The JSON names the kernel and lists no controls.
		var source = new EffectSource(Api.OpenCL, """
			kernel void Invert(read_only image2d_t in, write_only image2d_t out, float time, uint frame, float duration)
			{
				int2 p = (int2)(get_global_id(0), get_global_id(1));
				float4 c = read_imagef(in, CLK_NORMALIZED_COORDS_FALSE | CLK_FILTER_NEAREST, p);
				write_imagef(out, p, (float4)(1.0f - c.xyz, c.w));
			}
			""", """{"title":"Invert","kernel":"Invert","controls":[]}""");
		var state = new State();
		// Two effects over one source, with different names and prompts, are chained into the
		// baked LUT; only success is checked.
		state.ApplyChange(new AddEffects(new HashSet<ICustomEffect> { new PromptEffect("Invert", "invert", source, []), new PromptEffect("Again", "invert again", source, []) }));
		var lut = fixture.Correction.CreateLut("Twice", state, fixture.Queue);
		Assert.Equal(Error.None, lut.Error);
		lut.Value.Dispose();
	}
}
