using OpenTK.Mathematics;
using Octopus.Colori.Core;
using Octopus.Colori.Correction;
using State = Octopus.Colori.Correction.State;

namespace Octopus.Colori.Tests.Correction;

/// <summary>
/// Correction.Transfer of an RGB frame to the YCbCr formats publish writes, read back through Apply.
/// </summary>
public class TransferTests(CorrectionFixture fixture) : IClassFixture<CorrectionFixture>
{
	[Theory]
	[InlineData(PixelFormat.NV12, 0.01f)]
	[InlineData(PixelFormat.YUV420P, 0.01f)]
	[InlineData(PixelFormat.P010, 0.003f)]
	[InlineData(PixelFormat.YUV422P10, 0.003f)]
	public void RgbToYuvAndBackStaysWithinRounding(PixelFormat format, float tolerance)
	{
		// One colour per 2x2 block, so chroma subsampling loses nothing.
		var size = new Vector2i(16, 8);
		using var rgb = fixture.Picture(PixelFormat.RGBA16, size, GammaSpace.Rec709, (x, y) => new Vector3(x / 2 / 7f, y / 2 / 3f, 1 - x / 2 / 7f * 0.6f));
		using var yuv = fixture.NewFrame(format, size);
		Assert.Equal(Error.None, fixture.Correction.Transfer(rgb, yuv, fixture.Queue));
		using var back = fixture.Apply(new State(), yuv);
		var difference = CorrectionFixture.MaxRgbDifference(fixture.Read(rgb), fixture.Read(back));
		Assert.True(difference < tolerance, $"{format}: {difference}");
	}
}
