// Stands in for MessageBox.Avalonia (written from the project's callers): the standard message box as a small modal window.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using MsBox.Avalonia.Enums;

namespace MsBox.Avalonia.Enums
{
	public enum ButtonEnum { Ok }
	public enum Icon { None }
	public enum ButtonResult { Ok, None }
}

namespace MsBox.Avalonia
{
	public static class MessageBoxManager
	{
		/// <summary>
		/// This stub ignores the buttons and icon arguments, so every box gets a single OK button
		/// and no icon. MessageBox.Avalonia shows the buttons and icon that are asked for.
		/// </summary>
		public static MessageBoxStandard GetMessageBoxStandard(string title, string text, ButtonEnum buttons = ButtonEnum.Ok, Icon icon = Icon.None,
			WindowStartupLocation windowStartupLocation = WindowStartupLocation.CenterScreen) => new(title, text, windowStartupLocation);
	}

	public class MessageBoxStandard(string title, string text, WindowStartupLocation startupLocation)
	{
		/// <summary>Shows the text (selectable, scrolled when long) with an OK button, modal to owner.</summary>
		public async Task<ButtonResult> ShowWindowDialogAsync(Window owner)
		{
			var result = ButtonResult.None;
			var ok = new Button { Content = "OK", Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right, Width = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
			DockPanel.SetDock(ok, Dock.Bottom);
			var window = new Window
			{
				Title = title,
				WindowStartupLocation = startupLocation,
				SizeToContent = SizeToContent.WidthAndHeight,
				MinWidth = 300, MaxWidth = 900, MaxHeight = 700,
				Content = new DockPanel
				{
					Children =
					{
						ok,
						new ScrollViewer
						{
							HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
							Content = new SelectableTextBlock { Text = text, Margin = new Thickness(12) },
						},
					}
				},
			};
			ok.Click += (_, _) => { result = ButtonResult.Ok; window.Close(); };
			await window.ShowDialog(owner);
			return result;
		}
	}
}
