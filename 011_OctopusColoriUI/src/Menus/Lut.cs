/*
 * Fills a menu for choosing a LUT: a None item, the built-in LUTs sorted by label, a Browse item,
 * and, if there are any, the custom LUT files that the given clips use or that the license's LUT
 * library holds. A radio item is checked when any clip uses that LUT, and every item runs
 * ChangeLut on a snapshot list of the clips.
 */
using System.IO;
using System.Linq;

using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;
using Octopus.Colori.UI.Commands;
using Octopus.Colori.UI.Windows;

namespace Octopus.Colori.UI.Menus;

public static class Lut
{
	public static void Populate(ItemCollection container, IEnumerable<IImageClip> clips, ILicense license, IActions actions, IProjectWindow projectWindow)
	{
		container.Add(new MenuItem
		{
			Header = "None",
			ToggleType = MenuItemToggleType.Radio,
			IsChecked = AnyItemsWithLut(clips, Correction.Lut.None),
			StaysOpenOnClick = true,
			Command = new Commands.ChangeLut(projectWindow, license, actions, Correction.Lut.None),
			CommandParameter = clips.ToList().AsReadOnly()
		});

		container.Add(new Separator());

		foreach(var lut in OrderLuts(license.Correction.LutLibrary.BuiltinLuts))
		{
			container.Add(new MenuItem
			{
				Header = lut.Label(),
				ToggleType = MenuItemToggleType.Radio,
				IsChecked = AnyItemsWithLut(clips, lut),
				StaysOpenOnClick = true,
				Command = new Commands.ChangeLut(projectWindow, license, actions, lut),
				CommandParameter = clips.ToList().AsReadOnly()
			});
		}

		container.Add(new Separator());

		// Browse has no toggle and no path, so ChangeLut receives Custom without a file.
		container.Add(new MenuItem
		{
			Header = "Browse...",
			Command = new Commands.ChangeLut(projectWindow, license, actions, Correction.Lut.Custom),
			CommandParameter = clips.ToList().AsReadOnly()
		});

		// The clips' paths and the library keys go into the same set, so a file that is both in
		// use and in the library shows up only once.
		var customLuts = CustomLutsInUse(clips);
		foreach(var path in license.Correction.LutLibrary.CustomLuts.Keys)
			customLuts.Add(path);

		if(customLuts.Count > 0)
		{
			container.Add(new Separator());

			foreach(var customLutPath in customLuts)
			{
				container.Add(new MenuItem
				{
					Header = new TextBlock { Text = Path.GetFileName(customLutPath.LocalPath) },
					ToggleType = MenuItemToggleType.Radio,
					IsChecked = AnyItemsWithCustomLut(clips, customLutPath),
					StaysOpenOnClick = true,
					Command = new Commands.ChangeLut(projectWindow, license, actions, Correction.Lut.Custom, customLutPath),
					CommandParameter = clips.ToList().AsReadOnly()
				});
			}
		}
	}

	private static IReadOnlyList<Correction.Lut> OrderLuts(IReadOnlyList<Correction.Lut> luts)
		=> luts.OrderBy(l => l.Label()).ToList();

	private static bool AnyItemsWithLut(IEnumerable<IImageClip> items, Correction.Lut lut)
		=> items.Any(clip => clip.CorrectionState.Lut == lut);

	private static bool AnyItemsWithCustomLut(IEnumerable<IImageClip> items, Uri customLutPath)
		=> items.Any(clip =>
			clip.CorrectionState.Lut == Correction.Lut.Custom &&
			clip.CorrectionState.CustomLutPath == customLutPath);

	private static ISet<Uri> CustomLutsInUse(IEnumerable<IImageClip> items)
	{
		var paths = new HashSet<Uri>();

		foreach(var clip in items)
		{
			// Clips set to Custom that have no path are skipped.
			if(clip.CorrectionState.Lut == Correction.Lut.Custom && clip.CorrectionState.CustomLutPath != null)
				paths.Add(clip.CorrectionState.CustomLutPath);
		}

		return paths;
	}
}
