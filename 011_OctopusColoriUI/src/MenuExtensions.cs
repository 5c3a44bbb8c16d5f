using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace Octopus.Colori.UI;

/// <summary>
/// The window's menu as a native menu bar (macOS), and menu items found and renamed by name.
/// </summary>
public static class MenuExtensions
{
	public static NativeMenu ToNativeMenu(this Menu menu, NativeMenu target)
	{
		foreach (var item in menu.Items)
		{
			target.Items.Add(ToNativeMenuItem(item));
		}
		return target;
	}

	private static NativeMenuItemBase ToNativeMenuItem(object? item)
	{
		if (item is not MenuItem menuItem)
		{
			return new NativeMenuItemSeparator();
		}
		var nativeItem = new NativeMenuItemWithName
		{
			Name = menuItem.Name!,
			Header = menuItem.Header as string,
			Command = menuItem.Command,
			CommandParameter = menuItem.CommandParameter,
			Gesture = NativeMenuItemWithName.MapKeyGestures(menuItem.InputGesture),
			IsEnabled = menuItem.IsEnabled,
		};
		if (menuItem.Items.Count > 0)
		{
			nativeItem.Menu = new NativeMenu();
			foreach (var child in menuItem.Items)
			{
				nativeItem.Menu.Items.Add(ToNativeMenuItem(child));
			}
		}
		return nativeItem;
	}

	public static NativeMenuItem? FindItem(this NativeMenu menu, string name)
	{
		foreach (var item in menu.Items.OfType<NativeMenuItem>())
		{
			if (item is NativeMenuItemWithName named && named.Name == name)
			{
				return item;
			}
			if (item.Menu?.FindItem(name) is { } found)
			{
				return found;
			}
		}
		return null;
	}

	public static void RenameItem(this NativeMenu menu, string name, string header)
	{
		if (menu.FindItem(name) is { } item)
		{
			item.Header = header;
		}
	}

	public static void RenameItem(this Menu menu, string name, string header)
	{
		if (menu.GetLogicalDescendants().OfType<MenuItem>().FirstOrDefault(i => i.Name == name) is { } item)
		{
			item.Header = header;
		}
	}

	extension(NativeMenu)
	{
		public static void SetIsNativeMenuExported(TopLevel topLevel, bool exported)
			=> topLevel.SetValue(NativeMenu.IsNativeMenuExportedProperty, exported);
	}
}
