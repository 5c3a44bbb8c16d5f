/*
 * Puts the name of the current clip in a playback panel header as a small link-style label in the
 * left dock. Clicking the label opens a menu to jump to the next or previous clip in the project
 * window's media tree, or to show the clip's file in the system file browser. The layout overrides
 * decide when the label is visible: it is hidden in tile layout and shown in titlebar layout when
 * a clip is loaded. The clip open and close handlers keep its text current.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Project;
using Octopus.Colori.UI.Commands;
using System;
using System.Windows.Input;

namespace Octopus.Colori.UI.Panels
{
    public class ColorPanelHeader : PlaybackPanelHeader
    {
        private TextBlock ClipLabel { get; set; }

        public ColorPanelHeader() {
            // The label starts hidden until titlebar layout shows it, and names wider than 200 px
            // are cut with a leading ellipsis.
            ClipLabel = new TextBlock() {
                Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                FontSize = 10,
                TextTrimming = TextTrimming.PrefixCharacterEllipsis,
                Margin = new Thickness(8, 3.5, 0, 0),
                Opacity = 0.5,
                MaxWidth = 200,
                IsVisible = false
            };
            ClipLabel.Cursor = new Cursor(StandardCursorType.Hand);
            // Underlining on hover and clearing it on exit, together with the hand cursor, make
            // the label act like a link.
            ClipLabel.PointerEntered += (s, e) => { ClipLabel.TextDecorations = TextDecorations.Underline; };
            ClipLabel.PointerExited += (s, e) => { ClipLabel.TextDecorations = null; };
            ClipLabel.PointerPressed += OnClipLabelPressed;

            LeftDock.Children.Add(ClipLabel);

            // The foreground is read from the theme only once, so it has to be read again whenever
            // the theme changes.
            App.Instance.ThemeChanged += (s, e) =>
            {
                ClipLabel.Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush();
            };
        }

        protected override void ApplyTileLayout()
        {
            base.ApplyTileLayout();
            // In tile layout the label is always hidden, whether or not a clip is loaded.
            ClipLabel.IsVisible = false;
        }

        protected override void ApplyTitlebarLayout()
        {
            base.ApplyTitlebarLayout();
            // The label is shown only when a clip is loaded; with no clip, its visibility stays as
            // it was.
            if (Playback is not null && Playback.Clip is not null)
            {
                ClipLabel.IsVisible = true;
                ClipLabel.Text = Playback.Clip.Name;
            }
        }

        protected override void OnClipOpened(IPlayback playback, EventArgs e)
        {
            base.OnClipOpened(playback, e);
            // Only the text is updated here, and visibility is left to the layout overrides.
            if (Playback is not null && Playback.Clip is not null)
                ClipLabel.Text = Playback.Clip.Name;
        }

        protected override void OnClipClosed(IPlayback playback, EventArgs e)
        {
            base.OnClipClosed(playback, e);
            // Closing a clip empties the text but does not hide the label.
            ClipLabel.Text = string.Empty;
        }

        private void OnClipLabelPressed(object? sender, PointerPressedEventArgs e)
        {
            // With no clip loaded, pressing the label does nothing and no menu opens.
            if (Playback is null || Playback.Clip is null) return;

            ContextMenu menu = new();
            ProjectWindow? window = this.VisualRoot as ProjectWindow;
            // The neighbours are looked up each time the label is pressed, so the menu matches the
            // media tree as it is at that moment.
            IItem? nextClip = window!.MediaPanelTree.NextItem(Playback.Clip);
            IItem? previousClip = window!.MediaPanelTree.PreviousItem(Playback.Clip);

            menu.Items.Add(
                new MenuItem
                {
                    Header = "Next",
                    Icon = new MenuItemIcon(FontIconGlyph.Next, true),
                    Command = new Lambda(new Action(() =>
                    {
                        // Only items that are IClip can become the playback source; any other
                        // neighbour, or null, disables the entry.
                        if (nextClip is IClip clip)
                            PlaybackSource = clip;
                    })),
                    IsEnabled = nextClip is IClip
                }
            );
            menu.Items.Add(
                new MenuItem
                {
                    Header = "Previous",
                    Icon = new MenuItemIcon(FontIconGlyph.Previous, true),
                    Command = new Lambda(new Action(() =>
                    {
                        if (previousClip is IClip clip)
                            PlaybackSource = clip;
                    })),
                    IsEnabled = previousClip is IClip,
                }
            );
            menu.Items.Add(new Separator());
            // The file-browser entry is added only when the clip has a disk path, and its label is
            // chosen by platform.
            if (Playback.Clip.DiskPath is not null)
            {
                menu.Items.Add(
                    new MenuItem()
                    {
                        Header = OperatingSystem.IsMacOS() ? "Show in Finder..." : "Show in Explorer...",
                        Icon = new MenuItemIcon(FontIconGlyph.Explorer, true),
                        Command = new Lambda(new Action(() => App.ShowInFileNavigator(Playback.Clip.DiskPath)))
                    }
                );
            }

            // The menu opens anchored to this header.
            menu.Open(this);
        }
    }
}
