/*
 * A header row that shows an icon above or beside a text label, both colored with the theme's
 * panel label color, inside a stack docked to the left. When loaded it subscribes to the app's
 * theme change event, repaints at once and stores the nearest visual ancestor of type Panel; when
 * unloaded it unsubscribes. Setting Layout switches between a compact vertical tile look and a
 * horizontal title bar look through two overridable methods that rewrite size, spacing, alignment
 * and icon fill.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Octopus.Colori.Core;

namespace Octopus.Colori.UI.Panels;

public class PanelHeader : DockPanel
{
	public FontIcon Icon { get; set; }

	protected Panel? Panel { get; private set; }
	protected StackPanel LeftDock { get; private set; }
	protected TextBlock Label { get; private set; }
	/// <summary>
	/// Paired with layoutApplied so that the first assignment applies its styles even when it
	/// equals the enum's default value.
	/// </summary>
	private PanelHeaderLayout layout;
	private bool layoutApplied;

	public PanelHeader()
	{
		LeftDock = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center
		};
		Icon = new FontIcon
		{
			Foreground = App.Instance.Theme.PanelLabel.ToAvaloniaBrush(),
			VerticalAlignment = VerticalAlignment.Center
		};
		LeftDock.Children.Add(Icon);
		LeftDock.Children.Add(Label = new TextBlock
		{
			Foreground = App.Instance.Theme.PanelLabel.ToAvaloniaBrush(),
			VerticalAlignment = VerticalAlignment.Center
		});
		DockPanel.SetDock(LeftDock, Dock.Left);
		Children.Add(LeftDock);
	}

	private void OnThemeChanged(object? s, object? e)
	{
		Icon.Foreground = App.Instance.Theme.PanelLabel.ToAvaloniaBrush();
		Label.Foreground = App.Instance.Theme.PanelLabel.ToAvaloniaBrush();
	}

	protected override void OnUnloaded(RoutedEventArgs e)
	{
		App.Instance.ThemeChanged -= OnThemeChanged;
		base.OnUnloaded(e);
	}

	protected override void OnLoaded(RoutedEventArgs e)
	{
		base.OnLoaded(e);
		// Removing before adding keeps a single handler if the control is loaded again without an
		// unload in between; removing an absent handler does nothing.
		App.Instance.ThemeChanged -= OnThemeChanged;
		App.Instance.ThemeChanged += OnThemeChanged;
		// Repaints right away, because the theme may have changed while the header was not
		// subscribed.
		OnThemeChanged(this, e);
		// Ancestors are walked upward from the parent, so this finds the closest match; Panel
		// stays null when there is none.
		Panel = this.GetVisualAncestors().OfType<Panel>().FirstOrDefault();
	}

	public string Text { get => Label.Text!; set => Label.Text = value; }

	public PanelHeaderLayout Layout
	{
		get => this.layout;
		set
		{
			// Setting the same layout again does nothing once a layout has been applied.
			if (this.layoutApplied && this.layout == value)
			{
				return;
			}
			this.layout = value;
			this.layoutApplied = true;
			switch (layout)
			{
				case PanelHeaderLayout.Tile:
					ApplyTileLayout();
					break;
				case PanelHeaderLayout.Titlebar:
					ApplyTitlebarLayout();
					break;
				default:
					// Any value other than Tile or Titlebar throws.
					throw new ArgumentOutOfRangeException();
			}
		}
	}

	/// <summary>
	/// Tile look: the icon is outlined and centered over a smaller label dimmed to 0.7 opacity, and
	/// the height comes from the theme's tile size.
	/// </summary>
	protected virtual void ApplyTileLayout()
	{
		Margin = new Thickness(0, 2, 0, 0);
		Height = App.Instance.Theme.PanelTileSize;
		LeftDock.Orientation = Orientation.Vertical;
		Label.HorizontalAlignment = HorizontalAlignment.Center;
		Icon.HorizontalAlignment = HorizontalAlignment.Center;
		Icon.FontSize = 22;
		Icon.Filled = false;
		Label.FontSize = 12;
		Label.Opacity = 0.7;
		LeftDock.Spacing = 2;
	}

	protected virtual void ApplyTitlebarLayout()
	{
		var margin = App.Instance.Theme.PanelHeaderMargin;
		// Theme margin components X, Y, Z and W map to left, top, right and bottom.
		Margin = new Thickness(margin.X, margin.Y, margin.Z, margin.W);
		Height = App.Instance.Theme.PanelHeaderHeight;
		LeftDock.Orientation = Orientation.Horizontal;
		Label.HorizontalAlignment = HorizontalAlignment.Left;
		Icon.HorizontalAlignment = HorizontalAlignment.Left;
		Icon.FontSize = 18;
		Icon.Filled = true;
		Label.FontSize = 13;
		Label.Opacity = 1;
		LeftDock.Spacing = 10;
	}
}
