/*
 * Checks the colour and timing maths against fixed values. It covers YUV decoding of normalised
 * integer codes, each gamma curve's linearisation, gamut matrix inverses and white, and
 * temperature and tint with the dropper that solves for them. It also covers drop-frame timecodes,
 * rational equality and how Result reads a task's outcome. Vectors are compared per component with
 * a tolerance helper, and scalars with xUnit's decimal-place precision.
 */
using Octopus.Colori.Core;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Maths.Color;
using Octopus.Colori.Correction;
using OpenTK.Mathematics;
using ColorMatrix = Octopus.Colori.Core.Maths.Color.Matrix;

namespace Octopus.Colori.Tests.Core;

public class MathsTests
{
	/// <summary>
	/// The comparison is strict, so a difference equal to the tolerance fails; the message prints
	/// both vectors.
	/// </summary>
	private static void Near(Vector3 expected, Vector3 actual, float tolerance = 2e-3f)
	{
		Assert.True(Math.Abs(expected.X - actual.X) < tolerance && Math.Abs(expected.Y - actual.Y) < tolerance && Math.Abs(expected.Z - actual.Z) < tolerance,
			$"expected ({expected.X}, {expected.Y}, {expected.Z}), got ({actual.X}, {actual.Y}, {actual.Z})");
	}

	[Fact]
	public void VideoRangeYuvDecodesToRgb()
	{
		// Video-range 8-bit codes with neutral chroma 128: luma 16 must decode to black and 235 to
		// white.
		Near(Vector3.Zero, Yuv.ToRgb(PixelFormat.NV12.Normalize(new Vector3i(16, 128, 128), GammaSpace.Rec709)));
		Near(Vector3.One, Yuv.ToRgb(PixelFormat.NV12.Normalize(new Vector3i(235, 128, 128), GammaSpace.Rec709)));
		// BT.709 red in 10-bit video range.
		Near(new Vector3(1, 0, 0), Yuv.ToRgb(PixelFormat.YUV420P10.Normalize(new Vector3i(250, 409, 960), GammaSpace.Rec709)), 4e-3f);
	}

	[Theory]
	[InlineData(GammaSpace.Rec709, 0.40887f, 0.18f)]
	[InlineData(GammaSpace.sRGB, 0.5f, 0.21404f)]
	[InlineData(GammaSpace.LogC3, 0.391f, 0.18f)]
	[InlineData(GammaSpace.Log3G10, 1 / 3f, 0.18f)]
	[InlineData(GammaSpace.SLog3, 420 / 1023f, 0.18f)]
	[InlineData(GammaSpace.VLog, 0.4233f, 0.18f)]
	[InlineData(GammaSpace.ACEScct, 0.4136f, 0.18f)]
	[InlineData(GammaSpace.NLog, 619 / 1023f, 1f)]
	[InlineData(GammaSpace.CLog2, 0.5f, 0.5468f)]
	[InlineData(GammaSpace.FilmGen5, 0.0096f, -0.01f)]
	public void CurvesLineariseToTheirPublishedValues(GammaSpace gammaSpace, float code, float linear)
	{
		// Both values are rounded to two decimals, so 0.1804 matches 0.18; only X is checked
		// because all three components get the same code.
		Assert.Equal(linear, gammaSpace.Linearize(new Vector3(code)).X, 2);
	}

	[Fact]
	public void GamutMatricesAreInversesAndKeepWhite()
	{
		// The product of the two matrices must be the identity, checked row by row.
		var roundTrip = ColorMatrix.XYZToRec709D65() * ColorMatrix.Rec709D65toXYZ();
		Near(new Vector3(1, 0, 0), roundTrip.Row0, 1e-4f);
		Near(new Vector3(0, 1, 0), roundTrip.Row1, 1e-4f);
		Near(new Vector3(0, 0, 1), roundTrip.Row2, 1e-4f);
		Near(new Vector3(0.2126f, 0.7152f, 0.0722f), ColorMatrix.Rec709LuminanceWeights());
		var d50 = WhitePoint.D50.Chromaticity();
		// This is the XYZ of the D50 white at Y = 1, built from its chromaticity as X = x / y and
		// Z = (1 - x - y) / y. The D50 gamut matrix must map it to (1, 1, 1).
		var white = new Vector3(d50.X / d50.Y, 1, (1 - d50.X - d50.Y) / d50.Y);
		Near(Vector3.One, ColorMatrix.XYZtoSonySGamut3CineD50() * white);
	}

	[Fact]
	public void TemperatureWarmsAndTheDropperNeutralises()
	{
		// Zero temperature and zero tint must give the identity exactly, not a near one.
		Assert.Equal(Matrix3.Identity, ColorMatrix.ApplyTemperatureTint(0, 0, WhitePoint.D65));
		var warm = ColorMatrix.ApplyTemperatureTint(1000, 0, WhitePoint.D65) * new Vector3(0.5f);
		Assert.True(warm.X > 0.5f && warm.Z < 0.5f, "a positive temperature warms");
		var magenta = ColorMatrix.ApplyTemperatureTint(0, 100, WhitePoint.D65) * new Vector3(0.5f);
		Assert.True(magenta.Y < magenta.X && magenta.Y < magenta.Z, "a positive tint goes magenta");

		var bluish = new Vector3(0.40f, 0.45f, 0.60f);
		// The offsets the dropper returns, applied to the linearised sample, must leave R, G and B
		// equal to two decimals.
		var (temperature, tint) = Temperature.CalculateTemperatureTintOffset(ref bluish, GammaSpace.sRGB, ColorSpace.Rec709, WhitePoint.D65, 5000, 150);
		var neutral = ColorMatrix.ApplyTemperatureTint(temperature, tint, WhitePoint.D65) * Linearize.FromSRGB(bluish);
		Assert.Equal(neutral.X, neutral.Y, 2);
		Assert.Equal(neutral.Z, neutral.Y, 2);
	}

	[Fact]
	public void DropFrameTimecodeRoundTrips()
	{
		var ntsc = new Rational(30000, 1001);
		// At 30000/1001 the labels ;00 and ;01 are skipped each minute except every tenth. So
		// frame 1800 reads 01:00;02, and 17982, which is 18000 less 18 dropped labels, reads
		// 10:00;00.
		Assert.Equal("01:00;02", new Timecode(1800, ntsc).ToString());
		Assert.Equal("10:00;00", new Timecode(17982, ntsc).ToString());
		// Steps of 37 cross many minute and ten-minute boundaries, and each frame must convert
		// back unchanged.
		for (ulong frame = 0; frame < 40000; frame += 37)
		{
			Assert.Equal(frame, new Timecode(frame, ntsc).TotalFrames(ntsc));
		}
		var film = new Rational(24000, 1001);
		// No labels are dropped here, so 86400 frames are 3600 nominal seconds at 24 frames each,
		// and read as one hour.
		Assert.Equal("01:00:00:00", new Timecode(86400, film, useHours: true).ToString());
		Assert.Equal(86400ul, new Timecode(86400, film, useHours: true).TotalFrames(film));
		// A default Rational as the rate must give zero total frames.
		Assert.Equal(0ul, new Timecode(5, new Rational()).TotalFrames(new Rational()));
	}

	[Fact]
	public void RationalsCompareByComponents()
	{
		// Equality compares numerator and denominator, so 1/2 and 2/4 differ even though both
		// convert to 0.5.
		Assert.NotEqual(new Rational(1, 2), new Rational(2, 4));
		Assert.Equal(0.5, new Rational(2, 4).ToDouble());
		Assert.Equal(new Rational(1001, 30000), new Rational(30000, 1001).Transpose());
		Assert.True(new Rational(1, 0).IsInfinity);
		Assert.False(new Rational().IsInfinity);
	}

	[Fact]
	public void ResultsCarryTheTaskOutcome()
	{
		Assert.Equal(Error.None, new Result<int>(Task.CompletedTask).Error);
		// The task holds an AggregateException that wraps the IOException; Information must carry
		// the inner message.
		var faulted = new Result<int>(Task.FromException(new AggregateException(new IOException("disk gone"))));
		Assert.Equal(Error.TaskUnknownError, faulted.Error);
		Assert.Equal("disk gone", faulted.Information);
		Assert.Equal(Error.TaskCancelled, new Result<int>(Task.FromCanceled(new CancellationToken(true))).Error);
		// An error passed explicitly takes precedence over the completed task's success.
		Assert.Equal(Error.BadFile, new Result<int>(Task.CompletedTask, error: Error.BadFile).Error);
		Assert.False(Error.OK.IsError());
		Assert.True(Error.NotAuthenticated.IsError());
		// These two names share one value.
		Assert.Equal(Error.InvalidAuthToken, Error.TokenExpired);
	}
}
