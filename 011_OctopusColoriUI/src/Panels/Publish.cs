/*
 * Shows the project's items in a PublishTree next to a configuration container, and links the tree
 * selection to the header's playback. On load it finds both controls by name, keeps the tree
 * background in step with the theme, and subscribes to project open and close events and to the
 * window's publisher. The publisher events are queued to the UI thread, where they switch the
 * title and lock or unlock the tree and the configuration pages. Selecting a published clip makes
 * it the header's playback source; clips with missing files are deselected, and clips with any
 * other status clear the source. Changes to the project's items rebuild the tree and toggle the
 * import hint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DotNext.Collections.Generic;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Project;
using Octopus.Colori.UI.Panels.Export.Configuration;
using Octopus.Colori.UI.Windows;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Colori.UI.Panels
{
    /// <summary>
    /// A panel that displays the file or folder tree of the current project for publishing.
    /// </summary>
    public class Publish : Panel
    {
        /// <summary>
        /// Gets the default columns of the tree.
        /// </summary>
        public static ItemTreeColumn[] DefaultColumns => [
            ItemTreeColumn.Status,
            ItemTreeColumn.ColorCorrection
        ];

        /// <summary>
        /// Create a new <see cref="Publish" />
        /// </summary>
        public Publish()
        {
            Title = "Publish";
            Icon = FontIconGlyph.Launch;
            Width = 750;
        }

        /// <summary>
        /// Selects all items in the panel.
        /// </summary>
        public override void SelectAll()
        {
            Tree?.SelectAll();
        }

        /// <summary>
        /// Occurs when <see cref="Tree" /> changed its selection.
        /// </summary>
        public event EventHandler<IReadOnlyCollection<IItem>?>? SelectedItemsChanged;

        /// <summary>
        /// Gets the panel's <see cref="PublishTree" />.
        /// </summary>
        public PublishTree? Tree { get; private set; }
        private Export.ConfigurationContainer? ConfigurationContainer { get; set; }

        /// <inheritdoc />
        protected override void OnLoaded(RoutedEventArgs e)
        {
            // The tree and the container are looked up by name, so the markup must define controls
            // with these names. The tree handlers are attached before base.OnLoaded runs.
            Tree = this.FindControlByName<PublishTree>("PublishPanelTree");
            Tree.SelectedItemsChanged += OnTreeSelectionChanged;
            Tree.ItemCountChanged += (s, itemCount) =>
            {
                // Select all is enabled only while the tree has at least one item.
                CanSelectAll = itemCount != 0;
            };
            Tree.Background = App.Instance.Theme.PanelContentBackground.ToAvaloniaBrush();
            App.Instance.ThemeChanged += (s, theme) =>
            {
                Tree.Background = theme.PanelContentBackground.ToAvaloniaBrush();
            };

            base.OnLoaded(e);

            ConfigurationContainer = this.FindControlByName<Export.ConfigurationContainer>("PublishConfigurationContainer");

            Tree.HorizontalAlignment = HorizontalAlignment.Stretch;
            Tree.VerticalAlignment = VerticalAlignment.Stretch;
            Contents.Background = null;
            Contents.Padding = new Thickness(0);
            Contents.Margin = new Thickness(10);

            // The panel expects to be hosted in a ProjectWindow, because the project and publisher
            // events below come from it.
            var window = VisualRoot as ProjectWindow;

            window.ProjectOpened += OnProjectOpened;
            window.ProjectClosed += OnProjectClosed;

            window.Publisher.Started += (s, e) =>
            {
                // Post queues the UI changes onto the UI thread, so the publisher may raise these
                // events from any thread.
                Dispatcher.UIThread.Post(() =>
                {
                    // The title reads "Publishing…" while the panel is open and "0%" otherwise.
                    // Only Stopped unlocks the tree and the pages again; Aborted only resets the
                    // title.
                    Title = State == State.Open ? "Publishing…" : "0%";
                    Tree.IsInteractionDisabled = true;
                    ConfigurationContainer.Pages.ForEach(p => p.IsEnabled = false);
                });
            };

            window.Publisher.Stopped += (s, e) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    Tree.IsInteractionDisabled = false;
                    ConfigurationContainer.Pages.ForEach(p => p.IsEnabled = true);
                    Title = "Publish";
                });
            };
            window.Publisher.Aborted += (s, e) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    Title = "Publish";
                });
            };
            ShowHowToImport();
        }
        /// <inheritdoc />
        protected override void OnOpened()
        {
            base.OnOpened();

            var window = VisualRoot as IProjectWindow;

            // With no monitor source, the selection is cleared. Otherwise the monitored clip is
            // selected if it is not already, which runs through OnTreeSelectionChanged.
            if (window?.Monitor.Source == null)
            {
                Tree?.RowSelection!.Clear();
            }
            else
            {
                var clip = window?.Monitor?.Source.Clip;

                if (clip != null && !Tree!.SelectedItems.Contains(clip))
                {
                    Tree!.Select(clip);
                }
            }
        }

        /// <inheritdoc />
        protected override void ShowHowToImport(string? text = null)
        {
            base.ShowHowToImport(text);

            // The header's publish and abort icons are blanked while the import hint shows, and
            // HideHowTo restores them.
            if (PanelHeader is PublishPanelHeader panelHeader)
            {
                panelHeader.PublishButton.Icon = FontIconGlyph.None;
                panelHeader.AbortPublishButton.Icon = FontIconGlyph.None;
            }
        }
        /// <inheritdoc />
        protected override void HideHowTo()
        {
            base.HideHowTo();

            if (PanelHeader is PublishPanelHeader panelHeader)
            {
                panelHeader.PublishButton.Icon = FontIconGlyph.Send;
                panelHeader.AbortPublishButton.Icon = FontIconGlyph.Stop;
            }
        }

        private void OnTreeSelectionChanged(object? sender, IReadOnlyCollection<IItem>? e)
        {
            if (Tree != null && Tree.SelectedItems.Any())
            {
                // Only the first selected item drives playback, and only when it is a clip; it is
                // touched before its status is checked.
                if (Tree.SelectedItems[0] is IClip clip)
                {
                    clip.Touch();

                    // The check is skipped when the clip is already the playback source, which
                    // avoids reopening it.
                    if (PanelHeader is PlaybackPanelHeader panelHeader && clip != panelHeader.PlaybackSource)
                    {
                        switch (clip.Status)
                        {
                            case ClipStatus.MissingFiles:
                                // Deselecting raises the selection change again, so this handler
                                // runs a second time with the reduced selection.
                                Tree.Deselect(clip);
                                break;
                            case ClipStatus.Published:
                                panelHeader.PlaybackSource = clip;
                                break;
                            default:
                                panelHeader.PlaybackSource = null;
                                break;
                        }
                    }
                }
            }
            else
            {
                if (PanelHeader is PlaybackPanelHeader panelHeader)
                {
                    panelHeader.PlaybackSource = null;
                }
            }
            // The event is forwarded with the tree's argument in every case, including an empty
            // selection.
            SelectedItemsChanged?.Invoke(this, e);
        }

        private void OnProjectOpened(Core.Project.File project)
        {
            // These subscriptions are undone in OnProjectClosed, so the tree follows only the open
            // project.
            project.NestedItemsChanged += OnProjectItemsChanged;
            project.NestedPropertyChanged += OnProjectItemPropertyChanged;
            Tree?.Rebuild(project);
            if (!project.Items.Any())
            {
                ShowHowToImport();
            }
            else
            {
                HideHowTo();
            }
        }
        private void OnProjectClosed(Core.Project.File project)
        {
            project.NestedItemsChanged -= OnProjectItemsChanged;
            project.NestedPropertyChanged -= OnProjectItemPropertyChanged;
            Tree?.Clear();
            
            // Clearing the source makes the header close and dispose its playback and clear the
            // monitor.
            if (PanelHeader is PlaybackPanelHeader panelHeader)
            {
                panelHeader.PlaybackSource = null;
            }
        }
        private void OnProjectItemPropertyChanged(object? sender, EventArgs e)
        {
            // The queued tree update is forced only while the panel is open.
            if (State == State.Open)
            {
                Tree?.ForceQueuedUpdate();
            }
        }
        private void OnProjectItemsChanged(object? sender, EventArgs e)
        {
            // The sender is expected to be the project file, whose items decide between the hint
            // and the rebuilt tree.
            var project = sender as Core.Project.File;

            if (!project.Items.Any())
            {
                ShowHowToImport();
            }
            else
            {
                HideHowTo();
            }
            Tree?.Rebuild(project);
        }
    }
}
