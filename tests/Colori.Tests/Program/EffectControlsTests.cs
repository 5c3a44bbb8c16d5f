/*
 * Checks that effect controls shown in and then removed from a headless window can be collected.
 * It also checks that they leave no handler on the LUT library's failure event. Each control is
 * attached and detached with the dispatcher's queued jobs run between. Collection then runs
 * several times before a weak reference and a private event field are inspected.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.UI;
using Lut = Octopus.Colori.UI.Panels.Effects.Controls.Lut;

namespace Octopus.Colori.Tests.Program;

/// <summary>
/// Effect controls are rebuilt for each clip shown: those taken off the screen must not be kept
/// by the app's events.
/// </summary>
public class EffectControlsTests
{
	/// <summary>
	/// NoInlining keeps the control's only strong local in this frame, so after the return only the
	/// WeakReference points to it.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static WeakReference ShowAndRemove(Window window, Func<Control> create)
	{
		var control = create();
		window.Content = control;
		Dispatcher.UIThread.RunJobs();
		window.Content = null;
		Dispatcher.UIThread.RunJobs();
		return new WeakReference(control);
	}

	[AvaloniaFact]
	public void RemovedControlsLeaveTheAppsEvents()
	{
		var app = App.Instance;
		if (!app.License.IsReady)
			typeof(App).GetMethod("OnRenderContextCreated", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(app, [null, null]);
		var window = new Window();
		window.Show();
		var effectSwitch = ShowAndRemove(window, () => new Switch(true));
		var lutLibrary = app.License.Correction!.LutLibrary;
		var clip = new ImageClip(app.License, Path.Combine(Path.GetTempPath(), "colori-lut.png"));
		var exposure = clip.CorrectionState.Exposure;
		window.Content = new Lut(exposure, exposure.Controls.OfType<Octopus.Colori.Correction.Effects.Controls.Lut>().Single(), clip, new Actions());
		Dispatcher.UIThread.RunJobs();
		window.Content = null;
		// Three rounds, with finalizers run in between, let objects released by finalisation be
		// collected too.
		for (var i = 0; i < 3; i++)
		{
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}
		Assert.False(effectSwitch.IsAlive, "the switch is kept");
		// The LUT drop-down's failure notices go with it.
		Assert.Null(lutLibrary.GetType().GetField("CustomLutFailed", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(lutLibrary));
	}
}
