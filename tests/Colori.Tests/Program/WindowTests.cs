using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Octopus.Colori.UI;
using Octopus.Colori.UI.OpenGL;
using Monitor = Octopus.Colori.UI.OpenGL.Monitor;
using Octopus.Colori.Core.Project;
using Clip = Octopus.Colori.Core.Project.Clip;
using File = System.IO.File;

[assembly: AvaloniaTestApplication(typeof(Octopus.Colori.Tests.Program.WindowTests))]

namespace Octopus.Colori.Tests.Program;

/// <summary>
/// App and its ProjectWindow on Avalonia's headless platform, with a desktop lifetime as Program
/// gives it, and the user's data folder in a temporary one.
/// </summary>
public class WindowTests
{
	public static AppBuilder BuildAvaloniaApp()
	{
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("colori-window-").FullName);
		var builder = AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).WithInterFont();
		// The session sets the application up without a lifetime; App makes its window only in a desktop one.
		typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
		return builder;
	}

	[AvaloniaFact]
	public async Task ImportIsUndoneThroughTheWindowsCommands()
	{
		var png = Path.Combine(Directory.CreateTempSubdirectory("colori-import-").FullName, "grey.png");
		using (var ffmpeg = Process.Start("ffmpeg", $"-v error -f lavfi -i color=c=gray:s=64x48 -frames:v 1 \"{png}\"")!)
			await ffmpeg.WaitForExitAsync();
		Assert.True(File.Exists(png));
		var window = (ProjectWindow)((IClassicDesktopStyleApplicationLifetime)App.Instance.ApplicationLifetime!).MainWindow!;
		// What the monitor's GL start would give, as headless has no GL: App's compute context through
		// its own handler of the window's render context, and the monitor's scopes on it.
		typeof(App).GetMethod("OnRenderContextCreated", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(App.Instance, [window, null]);
		Assert.True(App.Instance.License.IsReady);
		var monitor = (Monitor)window.Monitor;
		typeof(Monitor).GetProperty(nameof(Monitor.Visualisations))!.SetValue(monitor, new Visualisations(monitor, App.Instance.ComputeContext));
		window.Show();

		window.ImportCommand.Execute(new Uri(png));
		for (var i = 0; i < 200 && (window.Project?.Items.SingleOrDefault() as Clip)?.Status is null or ClipStatus.Pending; i++)
			await Task.Delay(50);
		var clip = Assert.IsAssignableFrom<Clip>(Assert.Single(window.Project!.Items));
		Assert.Equal(("grey.png", ClipStatus.Ok), (clip.Name, clip.Status));

		window.UndoCommand.Execute(null);
		Assert.Empty(window.Project.Items);
		// The window reacts to the project change on the dispatcher: a throw there fails the test.
		await Task.Delay(200);
	}
}
