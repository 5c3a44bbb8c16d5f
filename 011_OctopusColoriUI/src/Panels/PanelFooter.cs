/*
 * A fixed-height footer strip, sized from the theme, that subscribes to its enclosing panel's
 * state changes once loaded and is enabled only while that panel is open.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Octopus.Colori.UI.Panels;

public class PanelFooter : DockPanel
{
	public PanelFooter()
	{
		var margin = App.Instance.Theme.PanelFooterMargin;
		Margin = new Thickness(margin.X, margin.Y, margin.Z, margin.W);
		Height = App.Instance.Theme.PanelFooterHeight;
		LastChildFill = false;
	}

	protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
	{
		base.OnLoaded(e);
		// Uses the nearest Panel ancestor; loading outside any Panel throws here.
		this
			.GetVisualAncestors()
			.OfType<Panel>()
			.FirstOrDefault()!
			.StateChanged += OnPanelStateChanged;
	}

	private void OnPanelStateChanged(Panel panel, State oldState, State newState)
	{
		IsEnabled = newState == State.Open;
	}
}
