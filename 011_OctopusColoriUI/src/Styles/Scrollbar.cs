/*
 * Registers an application-wide slim ScrollBar look. A control theme's template builds a Track
 * with a rounded thumb that changes colour on hover and invisible page buttons. The theme is
 * stored as a resource and applied to every ScrollBar by a global style, and two more styles set
 * vertical bars to width 6 and horizontal bars to height 6.
 */
using System.Linq;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Styling;

namespace Octopus.Colori.UI.Styles
{
	public static class Scrollbar
	{
		public static void Apply(Application app)
		{
			// Base theme (template-only)
			var scrollBarTheme = new ControlTheme(typeof(ScrollBar))
			{
				Setters =
					{
						new Setter(Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty, new FuncControlTemplate<ScrollBar>((sb, _) =>
						{
							var track = new Avalonia.Controls.Primitives.Track { Name = "PART_Track" };

							// Keep Track.Orientation in sync
							track.Bind(Avalonia.Controls.Primitives.Track.OrientationProperty,
								sb.GetObservable(ScrollBar.OrientationProperty));

							// Keep Track.Minimum/Maximum/ViewportSize/IsDirectionReversed in sync
							track.Bind(Avalonia.Controls.Primitives.Track.MinimumProperty,
								sb.GetObservable(Avalonia.Controls.Primitives.RangeBase.MinimumProperty));
							track.Bind(Avalonia.Controls.Primitives.Track.MaximumProperty,
								sb.GetObservable(Avalonia.Controls.Primitives.RangeBase.MaximumProperty));
							track.Bind(Avalonia.Controls.Primitives.Track.ViewportSizeProperty,
								sb.GetObservable(ScrollBar.ViewportSizeProperty));
							// Vertical bars reverse the track direction so that Minimum sits at
							// the top.
							track.Bind(Avalonia.Controls.Primitives.Track.IsDirectionReversedProperty,
								sb.GetObservable(ScrollBar.OrientationProperty)
									.Select(o =>
										o == Avalonia.Layout.Orientation.Vertical));

							// One brush per scrollbar is shared by the thumb. Its Color is changed
							// in place for hover, exit and theme changes, so the Border never
							// needs a new brush.
							var thumbBrush = App.Instance.Theme.ScrollbarThumb.ToAvaloniaBrush();
							track.Thumb = new Avalonia.Controls.Primitives.Thumb
							{
								Template = new FuncControlTemplate<Avalonia.Controls.Primitives.Thumb>((t, _) =>
								{
									App.Instance.ThemeChanged += (_, theme) => thumbBrush.Color = theme.ScrollbarThumb.ToAvaloniaColor();

									t.PointerEntered += (_, _) => thumbBrush.Color = App.Instance.Theme.ScrollbarThumbHover.ToAvaloniaColor();
									t.PointerExited += (_, _) => thumbBrush.Color = App.Instance.Theme.ScrollbarThumb.ToAvaloniaColor();

									return new Border
									{
										CornerRadius = new CornerRadius(999),
										Background = thumbBrush
									};
								})
							};

							// Transparent, rather than null, backgrounds keep the page buttons
							// hit-testable while invisible, so clicks on the empty track still
							// page.
							track.DecreaseButton = new RepeatButton { Background = Brushes.Transparent };
							track.IncreaseButton = new RepeatButton { Background = Brushes.Transparent };

							// Guards the two-way Value sync. When one side's handler writes the
							// other side, that side's change event sees syncing above zero and
							// does not write back, so the loop stops. For example, dragging the
							// thumb to 40 sets sb.Value to 40, and the ScrollBar handler skips.
							var syncing = 0;

							sb.PropertyChanged += (_, e) =>
							{
								if (e.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty && syncing == 0)
								{
									syncing++;
									track.SetCurrentValue(Avalonia.Controls.Primitives.Track.ValueProperty, sb.Value);
									syncing--;
								}
							};

							track.PropertyChanged += (_, e) =>
							{
								if (e.Property == Avalonia.Controls.Primitives.Track.ValueProperty && syncing == 0)
								{
									syncing++;
									sb.SetCurrentValue(Avalonia.Controls.Primitives.RangeBase.ValueProperty, track.Value);
									syncing--;
								}
							};

							// The handlers fire only on later changes, so the track is set to the
							// bar's current value once here.
							track.SetCurrentValue(Avalonia.Controls.Primitives.Track.ValueProperty, sb.Value);

							// Outer container so background is visible around the track thumb
							return new Border
							{
								Background = Brushes.Transparent,
								Child = track
							};
						}))
					}
			};

			app.Resources["SlimScrollBarTheme"] = scrollBarTheme;

			// Global placement
			app.Styles.Add(new Style(x => x.OfType<ScrollBar>())
			{
				Setters = { new Setter(StyledElement.ThemeProperty, scrollBarTheme) }
			});

			// Thickness
			app.Styles.Add(new Style(x => x.OfType<ScrollBar>().Class(":vertical"))
			{
				Setters = { new Setter(Avalonia.Layout.Layoutable.WidthProperty, 6.0) }
			});
			app.Styles.Add(new Style(x => x.OfType<ScrollBar>().Class(":horizontal"))
			{
				Setters = { new Setter(Avalonia.Layout.Layoutable.HeightProperty, 6.0) }
			});
		}
	}
}
