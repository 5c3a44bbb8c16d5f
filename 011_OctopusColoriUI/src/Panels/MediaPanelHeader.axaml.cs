/*
 * Extends the playback header for the media panel with a small dimmed text in its left dock. When
 * more than one item is selected in the window's media tree, the text shows how many. The text is
 * shown in the titlebar layout and hidden in the tile layout. The subscription to the tree is made
 * on load, after the base setup.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Project;
using Octopus.Colori.UI.Windows;

namespace Octopus.Colori.UI.Panels;

public class MediaPanelHeader : PlaybackPanelHeader
{
    TextBlock Info { get; }

    /// <summary>
    /// Fixes the seek bar at 300 units for this header.
    /// </summary>
    protected override double SeekBarWidth => 300;

    public MediaPanelHeader() : base()
    {
        // Hidden at first; ApplyTitlebarLayout makes it visible.
        Info = new TextBlock
        {
            Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            FontSize = 10,
            Margin = new Thickness(8, 3.5, 0, 0),
            Opacity = 0.5,
            MaxWidth = 200,
            IsVisible = false
        };

        LeftDock.Children.Add(Info);

        // Reapplies the theme's text colour whenever the theme changes.
        App.Instance.ThemeChanged += (s, e) =>
        {
            Info.Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush();
        };
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        (TopLevel.GetTopLevel(this) as ProjectWindow).MediaPanelTree.SelectedItemsChanged += OnSelectedItemsChanged;
    }

    void OnSelectedItemsChanged(object sender, IReadOnlyCollection<IItem> e)
    {
        // Zero or one selected item clears the text; for example 3 gives "3 items selected".
        switch (e.Count)
        {
            case 0:
            case 1:
                Info.Text = null;
                break;
            default:
                Info.Text = e.Count.ToString() + " items selected";
                break;
        }
    }

    protected override void ApplyTileLayout()
    {
        base.ApplyTileLayout();

        // In the tile layout the count is hidden even when text is set.
        Info.IsVisible = false;
    }

    protected override void ApplyTitlebarLayout()
    {
        base.ApplyTitlebarLayout();

        Info.IsVisible = true;
    }
}
