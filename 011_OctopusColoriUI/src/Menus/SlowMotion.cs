/*
 * Fills a menu of playback rates for retiming video clips. The NTSC, PAL and web/cinema groups
 * each sit under a caption that can't be clicked, and an Off item comes last. A rate item is
 * checked when any clip already plays at that rate, and it runs Retime with that rate on a
 * snapshot list of the clips; Off retimes to null. When all clips share one frame rate, each label
 * also shows a badge with the slowdown factor.
 */
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.IO.Video;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Project;
using Octopus.Colori.UI.Commands;

namespace Octopus.Colori.UI.Menus;

public static class SlowMotion
{
	// Methods

	public static void Populate(ItemCollection container, IEnumerable<IVideoClip> clips, IActions actions, IMonitor monitor)
	{
		// Null is counted as a distinct value, so a mix of known and unknown rates gives null, and
		// so do an empty list and clips with different rates.
		var clipsFramerate = clips
			.Select(clip => (clip.Metadata as IMetadata)?.Framerate)
			.Distinct()
			.Count() == 1
			? clips.Select(clip => (clip.Metadata as IMetadata)?.Framerate).FirstOrDefault()
			: null;

		Func<Rational, StackPanel> rateLabel = (playback) =>
		{
			var panel = new StackPanel
			{
				VerticalAlignment = VerticalAlignment.Center,
				Orientation = Orientation.Horizontal,
				Spacing = 6,
				Children =
				{
					new TextBlock
					{
						VerticalAlignment = VerticalAlignment.Center,
						Text = $"to {playback.ToDouble().ToString("n2")} fps",
						FontSize = 12,
					}
				}
			};

			if(clipsFramerate.HasValue)
			{
				// The factor is the source rate divided by the playback rate. For example, 120 fps
				// footage played at 24 fps shows 5.0×, and 59.94 fps played at 29.97 shows 2.0×.
				panel.Children.Add(new Border
				{
					VerticalAlignment = VerticalAlignment.Center,
					Padding = new Thickness(4, 2, 2.5, 1.5),
					Background = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
					CornerRadius = new CornerRadius(5),
					Child = new TextBlock
					{
						Foreground = App.Instance.Theme.StrongBackground.ToAvaloniaBrush(),
						FontWeight = FontWeight.DemiBold,
						FontSize = 10,
						Text = $"{(clipsFramerate.Value.ToDouble() / playback.ToDouble()).ToString("n1")}×"
					},
					Opacity = 0.9
				});
			}

			return panel;
		};

		Action<IReadOnlyList<Rational>> addRates = (rates) =>
		{
			foreach(var rate in rates)
			{
				container.Add(new MenuItem
				{
					Header = rateLabel(rate),
					ToggleType = MenuItemToggleType.Radio,
					IsChecked = clips.Any(clip => clip.PlaybackRate == rate),
					Command = new Commands.Retime(actions, playbackRate: rate, monitor),
					CommandParameter = clips.ToList().AsReadOnly()
				});
			}
		};

		Action<string> addGroupLabel = (text) =>
		{
			// Group captions are menu items that ignore hit testing. A negative margin pulls the
			// small faded text left and closer to the items below.
			container.Add(new MenuItem
			{
				Header = new TextBlock
				{
					Margin = new Thickness(-15, 0, 0, -10),
					Text = text,
					FontSize = 10,
					Opacity = 0.5
				},
				IsHitTestVisible = false,
			});
		};

		addGroupLabel("NTSC");
		addRates([ new Rational(30000, 1001), new Rational(24000, 1001) ]);
		container.Add(new Separator());
		addGroupLabel("PAL");
		addRates([ new Rational(25, 1) ]);
		container.Add(new Separator());
		addGroupLabel("Web / Cinema");
		addRates([ new Rational(30, 1), new Rational(24, 1) ]);
		container.Add(new Separator());

		container.Add(new MenuItem
		{
			Header = "Off",
			ToggleType = MenuItemToggleType.Radio,
			IsChecked = clips.Any(clip => clip.PlaybackRate == null),
			Command = new Commands.Retime(actions, playbackRate: null, monitor),
			CommandParameter = clips.ToList().AsReadOnly()
		});
	}
}
