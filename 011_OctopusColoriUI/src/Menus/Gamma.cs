/*
 * Fills a menu with one radio item for each gamma space the license supports, in three groups: log
 * spaces, then non-log spaces, each sorted by label, and finally Unknown on its own. An item is
 * checked when any given clip resolves to that space, so a mix of clips can check several items at
 * once. Choosing an item runs ChangeGamma on a snapshot list of the clips.
 */
using System.Linq;

using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;
using Octopus.Colori.UI.Commands;

namespace Octopus.Colori.UI.Menus;

public static class Gamma
{
	// Methods

	public static void Populate(ItemCollection container, IEnumerable<IImageClip> clips, ILicense license, IActions actions)
	{
		var add = (IReadOnlyList<GammaSpace> gammaSpaces) =>
		{
			foreach(var gammaSpace in gammaSpaces)
			{
				container.Add(new MenuItem
				{
					Header = gammaSpace.Label(),
					ToggleType = MenuItemToggleType.Radio,
					IsChecked = AnyItemsWithGammaSpace(clips, gammaSpace),
					StaysOpenOnClick = true,
					Command = new Commands.ChangeGamma(actions, gammaSpace),
					CommandParameter = clips.ToList().AsReadOnly()
				});
			}
		};

		add(OrderGammaSpaces(license.SupportedGammaSpaces.Where(g => g.IsLog() && g != GammaSpace.Unknown).ToList()));
		container.Add(new Separator());
		add(OrderGammaSpaces(license.SupportedGammaSpaces.Where(g => !g.IsLog() && g != GammaSpace.Unknown).ToList()));
		container.Add(new Separator());
		add([GammaSpace.Unknown]);
	}


	// Utility

	private static IReadOnlyList<GammaSpace> OrderGammaSpaces(IReadOnlyCollection<GammaSpace> gammaSpaces)
		=> gammaSpaces.OrderBy(x => x.Label()).ToList();

	private static GammaSpace ItemGammaSpace(IImageClip item)
	{
		// A gamma space set explicitly on the clip wins over the one read from its image metadata,
		// and a clip whose metadata is not image metadata counts as Unknown.
		if(item.CorrectionState.ExplicitGammaSpace is not null)
			return item.CorrectionState.ExplicitGammaSpace!.Value;

		return (item.Metadata as Octopus.Colori.Core.IO.Image.Metadata) is { } metadata
			? metadata.GammaSpace
			: GammaSpace.Unknown;
	}

	private static bool AnyItemsWithGammaSpace(IEnumerable<IImageClip> items, GammaSpace gammaSpace)
		=> items.Any(clip => ItemGammaSpace(clip) == gammaSpace);
}
