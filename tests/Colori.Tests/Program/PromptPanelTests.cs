using System.Diagnostics;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Octopus.Colori.Authentication;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;
using Octopus.Colori.Tests.Authentication;
using Octopus.Colori.UI;
using File = System.IO.File;
using PromptEffect = Octopus.Colori.Correction.PromptEffect;
using PromptPanel = Octopus.Colori.UI.Panels.Effects.PromptEffect;
using Slider = Octopus.Colori.UI.Panels.Effects.Controls.Slider;

namespace Octopus.Colori.Tests.Program;

/// <summary>
/// The colour panel's prompt effect, as New Prompt adds it to a clip, submitting prompts through
/// EffectBuilder to the server stand-in as a signed-in user. In the sign-in tests' collection, as
/// sign-in sets the process's stand-in browser user.
/// </summary>
[Collection("Server stand-ins")]
public class PromptPanelTests(StandIns standIns) : IClassFixture<StandIns>
{
	[AvaloniaFact]
	public async Task PromptIsBuiltAndAppliedUntilTheCreditsRunOut()
	{
		var png = Path.Combine(Directory.CreateTempSubdirectory("colori-prompt-").FullName, "grey.png");
		using (var ffmpeg = Process.Start("ffmpeg", $"-v error -f lavfi -i color=c=gray:s=64x48 -frames:v 1 \"{png}\"")!)
			await ffmpeg.WaitForExitAsync();
		Assert.True(File.Exists(png));
		var (_, _, user) = await standIns.SignIn("prompt.panel");
		var app = App.Instance;
		if (!app.License.IsReady)
			typeof(App).GetMethod("OnRenderContextCreated", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(app, [null, null]);
		// App's own restore at start sets a user once; this one comes after it.
		for (var i = 0; i < 200 && app.Session.User is null; i++)
			await Task.Delay(50);
		app.Session.User = user;
		try
		{
			var clip = new ImageClip(app.License, png);
			var effect = new PromptEffect("New Prompt");
			var actions = new Actions();
			Assert.True(actions.Do(new Octopus.Colori.Core.Actions.Correction([clip], new AddEffects(effect, "Add"))));
			var panel = new PromptPanel(effect, clip, actions, app.Session, app.License.Correction.EffectFavorites);
			new Window { Content = panel }.Show();

			Assert.Equal(Error.None, await panel.Build("warm golden hour"));
			Dispatcher.UIThread.RunJobs();
			Assert.Equal(("Warm", "warm golden hour"), (effect.Name, effect.Prompt));
			Assert.Contains("__kernel void warm(", effect.Source!.Value.Source);
			Assert.Equal([effect], clip.CorrectionState.ActiveEffects);
			Assert.Equal(["Warmth"], effect.Controls.Select(c => c.Label));
			Assert.Single(panel.GetLogicalDescendants().OfType<Slider>());

			// The stand-in's two credits: an edit of the prompt spends the second, the next gets 402.
			Assert.Equal(Error.None, await panel.Build("warm golden hour in black and white"));
			Dispatcher.UIThread.RunJobs();
			Assert.Equal(["Warmth", "Amount"], effect.Controls.Select(c => c.Label));
			Assert.Equal(2, panel.GetLogicalDescendants().OfType<Slider>().Count());
			Assert.Equal(Error.NoAiCredits, await panel.Build("sepia"));
			Assert.Equal("Warm Mono", effect.Name);
		}
		finally
		{
			app.Session.User = new Anonymous();
		}
	}
}
