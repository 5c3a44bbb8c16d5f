using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.UI;
using Slider = Octopus.Colori.UI.Panels.Effects.Controls.Slider;

namespace Octopus.Colori.Tests.Program;

/// <summary>
/// The colour panel's exposure slider, with its value box typed into as a user does.
/// </summary>
public class ExposureSliderTests
{
	[AvaloniaFact]
	public void TypedExposureIsRecordedAndALeftBoxKeepsTheValue()
	{
		var culture = CultureInfo.CurrentCulture;
		try
		{
			var clip = new ImageClip(App.Instance.License, Path.Combine(Path.GetTempPath(), "colori-exposure.png"));
			var exposure = clip.CorrectionState.Exposure;
			var control = (Octopus.Colori.Correction.Effects.IRangeControl)exposure.ControlById("exposure")!;
			var slider = new Slider(exposure, (Octopus.Colori.Correction.Effects.Controls.Slider)control, clip, new Actions(), Orientation.Horizontal);
			var window = new Window { Content = slider };
			window.Show();
			var box = slider.GetVisualDescendants().OfType<TextBox>().Single();

			// The box shows 0.4: leaving it untouched keeps 0.37.
			slider.Slider.Value = 0.37;
			box.Focus();
			slider.Slider.Focus();
			Assert.Equal(0.37f, control.Value);

			// A comma culture types its own decimal separator.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			box.Focus();
			Dispatcher.UIThread.RunJobs();
			window.KeyTextInput("1,5");
			slider.Slider.Focus();
			Assert.Equal(1.5f, control.Value);
		}
		finally
		{
			CultureInfo.CurrentCulture = culture;
		}
	}
}
