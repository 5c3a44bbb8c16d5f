using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Octopus.Colori.Authentication;
using Octopus.Colori.Core;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Correction.Effects.Library;
using Octopus.Colori.Server.Api;
using Octopus.Colori.Tests.Authentication;
using Project = Octopus.Colori.Core.Project;
using State = Octopus.Colori.Core.Publish.State;

namespace Octopus.Colori.Tests.License;

/// <summary>
/// The jobs that need a signed-in user from the server stand-in: the Pro export formats and sharing
/// an effect with the community library. In the sign-in tests' collection, as sign-in sets the
/// process's stand-in browser user.
/// </summary>
[Collection("Server stand-ins")]
public class AccountTests(ProgramFixture program, StandIns standIns) : IClassFixture<ProgramFixture>, IClassFixture<StandIns>
{
	[Fact]
	public async Task CorrectedVideoPublishesAsH264Mp4WithAacForPro()
	{
		var clip = (Project.VideoClip)program.Import(new Project.File(program.Application, "h264"), "grey.mp4").Single();
		program.Grade(clip);
		var configuration = new PublishConfiguration { VideoCodec = Codec.H264, VideoContainer = Container.Mp4, AudioCodec = Codec.AAC,
			VideoOutputFolder = new Uri(program.Folder("h264") + "/"), Resize = Octopus.Colori.Core.Publish.Resize.ScaleToWidth, ResizeWidth = 160 };
		var output = Path.Combine(configuration.VideoOutputFolder.LocalPath, "grey.mp4");

		// MP4 is a Pro format: a free account gets no encoder.
		var (_, _, user) = await standIns.SignIn("mary.somerville");
		Assert.Equal(Subscription.Free, user.Subscription);
		await program.Publish(user, configuration, null, clip);
		Assert.Equal(State.Failed, clip.PublishState);
		Assert.False(System.IO.File.Exists(output));

		// The upgrade page's button, then the account read again.
		using (var browser = new HttpClient())
			(await browser.PostAsync((await user.GetUpgradeAccountPage()).Value, null)).EnsureSuccessStatusCode();
		Assert.Equal(Error.OK, await user.Sync());
		Assert.Equal(Subscription.Pro, user.Subscription);
		await program.Publish(user, configuration, null, clip);
		Assert.Equal(State.Completed, clip.PublishState);
		VideoPublishTests.AssertStreams(program, output, "h264", 160, 120, "25/1", 50, "aac", 48000);
		VideoPublishTests.AssertGraded(program, output, 25);
	}

	[Fact]
	public async Task EffectIsSharedWithItsPreviews()
	{
		var (application, _, user) = await standIns.SignIn("ada.byron");
		ProgramFixture.Join(application);
		try
		{
			var preset = application.License.Correction.EffectLibrary.Entries.OfType<Preset>().Single(p => p.Name == "Black and White");
			var effect = new PresetPromptEffect(preset, application.License.Correction.EffectCache);
			((IRangeControl)effect.ControlById("strength")!).Value = 0.6f;
			// As the tab menu's Share to Community does: the moved control travels as initial and default value.
			var result = await user.CreateCommunityEffect(application, effect, ControlValueSerialization.All, _ => { });
			Assert.Equal(Error.OK, result.Error);
			var stored = JsonNode.Parse(File.ReadAllText(Path.Combine(standIns.Folder, "effects", result.Value.Segments[^1], "effect.json")))!;
			var strength = JsonNode.Parse(stored["Metadata"]!.GetValue<string>())!["controls"]![0]!;
			Assert.Equal((0.6f, 0.6f), (strength["initial"]!.GetValue<float>(), strength["default"]!.GetValue<float>()));

			using var browser = new HttpClient();
			var page = await browser.GetStringAsync(result.Value);
			Assert.Contains("Black and White", page);
			var previews = Regex.Matches(page, "<img src=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
			Assert.NotEmpty(previews);
			foreach (var preview in previews)
				Assert.Equal("image/png", (await browser.GetAsync(new Uri(result.Value, preview))).Content.Headers.ContentType?.MediaType);
		}
		finally
		{
			application.License.Correction?.Dispose();
			application.ComputeContext.Dispose();
		}
	}
}
