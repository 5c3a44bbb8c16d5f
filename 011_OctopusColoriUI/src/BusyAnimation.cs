/*
 * Spins the icon about its centre, one turn per second, repeating forever. A run starts each time
 * the icon joins the visual tree and is cancelled when it leaves.
 */
using System.Threading;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Media;
using Avalonia.Styling;

namespace Octopus.Colori.UI;

/// <summary>
/// An icon that spins for as long as it is shown.
/// </summary>
public class BusyAnimation : FontIcon
{
	private CancellationTokenSource? running;

	public BusyAnimation(FontIconGlyph glyph, BusyAnimationStyle style, bool filled) : base(glyph, filled)
	{
		// Rotation happens about the icon's centre, not its top-left corner.
		RenderTransformOrigin = RelativePoint.Center;
		RenderTransform = new RotateTransform();
		var spin = new Animation
		{
			Duration = TimeSpan.FromSeconds(1),
			IterationCount = IterationCount.Infinite,
			Children =
			{
				new KeyFrame { Cue = new Cue(0), Setters = { new Setter(RotateTransform.AngleProperty, 0d) } },
				new KeyFrame { Cue = new Cue(1), Setters = { new Setter(RotateTransform.AngleProperty, 360d) } },
			}
		};
		AttachedToVisualTree += (_, _) =>
		{
			running = new CancellationTokenSource();
			// Each attach makes a fresh token source, so a re-attached icon starts a new run.
			spin.RunAsync(this, running.Token);
		};
		DetachedFromVisualTree += (_, _) => running?.Cancel();
	}
}
