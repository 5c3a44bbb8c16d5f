/*
 * Shows media items in a tree and builds each right-click menu from the current selection. The
 * constructor fills the column map with eleven columns. On load, every column is hidden and then
 * only the columns listed in the session are shown again. UpdateSessionColumns writes the chosen
 * columns back to that same session list. PrepareContextMenu first returns any menu the base class
 * makes, then finds the data context from the clicked element or its logical parent. It builds
 * menu groups only for the clip kinds found in the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using DotNext.Collections.Generic;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.IO.Video;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Core.Publish;
using Octopus.Colori.UI.Clipboard;
using Octopus.Colori.UI.Commands;
using Octopus.Colori.UI.Menus;
using PublishState = Octopus.Colori.Core.Publish.State;

namespace Octopus.Colori.UI.Panels
{
    public class MediaTree : ItemTree
    {
        /// <summary>
        /// Returning TreeDataGrid makes Avalonia style this control with the TreeDataGrid theme
        /// instead of looking for one keyed to MediaTree.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(TreeDataGrid);
        protected override ItemTreeColumn[] DefaultColumns => Panels.Media.DefaultColumns;

        public MediaTree()
        {
            // Every column the session can save must be a key here, because OnLoaded uses the
            // dictionary indexer, which throws KeyNotFoundException for a missing key.
            ItemColumns = new Dictionary<ItemTreeColumn, IItemTreeColumn>()
            {
                { ItemTreeColumn.Status, new ItemTreeTextColumn(ItemTreeColumn.Status, true) },
                { ItemTreeColumn.ColorCorrection, new ItemTreeCorrectionColumn(true) },
                { ItemTreeColumn.Dimensions, new ItemTreeTextColumn(ItemTreeColumn.Dimensions, true) },
                { ItemTreeColumn.Framerate, new ItemTreeTextColumn(ItemTreeColumn.Framerate, true) },
                { ItemTreeColumn.Duration, new ItemTreeTextColumn(ItemTreeColumn.Duration, true) },
                { ItemTreeColumn.Lut, new ItemTreeTextColumn(ItemTreeColumn.Lut, true) },
                { ItemTreeColumn.Gamma, new ItemTreeTextColumn(ItemTreeColumn.Gamma, true) },
                { ItemTreeColumn.Codec, new ItemTreeTextColumn(ItemTreeColumn.Codec, true) },
                { ItemTreeColumn.Audio, new ItemTreeTextColumn(ItemTreeColumn.Audio, true) },
                { ItemTreeColumn.StartTimecode, new ItemTreeTextColumn(ItemTreeColumn.StartTimecode, true) },
                { ItemTreeColumn.PlaybackRate, new ItemTreeTextColumn(ItemTreeColumn.PlaybackRate, true) }
            };
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            
            // Hiding all columns first makes the session list the only source of visibility; if
            // the session list is null, every column stays hidden.
            ItemColumns.ForEach(c => {
                c.Value.Visible = false;
            });

            App.Instance.Session.MediaTreeColumns?.ForEach(c => { ItemColumns[c].Visible = true; });
        }

        protected override ContextMenu PrepareContextMenu(IDataContextProvider? dataContextProvider)
        {
            // A menu from the base class takes priority, and nothing below is built.
            ContextMenu? menu = base.PrepareContextMenu(dataContextProvider);
            if (menu != null)
            {
                return menu;
            }
            
            object? dataContext = dataContextProvider?.DataContext;
            // When the clicked element is not bound to an item, the context is taken from its
            // logical parent instead. Only one level is checked, so a grandparent's context is
            // never used.
            if (dataContext is not IItem)
            {
                if (dataContextProvider is ILogical logical)
                {
                    if (logical.GetLogicalParent() is IDataContextProvider logicalDataContextProvider)
                    {
                        dataContext = logicalDataContextProvider.DataContext;
                    }
                }
            }

            // The null-forgiving cast assumes the visual root is a ProjectWindow; under any other
            // root this is null, and the member access just below throws.
            ProjectWindow mediaWindow = (VisualRoot as ProjectWindow)!;
            ILicense license = App.Instance.License;
            IActions actions = mediaWindow.Actions;
            
            if (dataContext is IItem)
            {
                if (SelectedItems.Count == 0)
                {
                    // An item was clicked but nothing is selected, so no menu is shown.
                    return null!;
                }
                
                ContextMenu contextMenu = new ContextMenu();
                // Clips whose files cannot be found get a Locate entry at the top of the menu.
                List<IClip> unlocatedClips = SelectedItems.OfType<IClip>().Where(c => c.Status == ClipStatus.Unlocatable).ToList();
                if (unlocatedClips.Any())
                {
                    // One unlocatable clip with a known path uses Replace, seeded with the file
                    // name; for example, a DiskPath ending in shot.mov passes "shot.mov". Several
                    // clips, or one with no path, go to Relocate as a whole list.
                    if (unlocatedClips.Count == 1 && string.IsNullOrEmpty(unlocatedClips.First().DiskPath) == false)
                    {
                        contextMenu.Items.Add(new MenuItem()
                        {
                            Header = "Locate...",
                            Icon = new MenuItemIcon(FontIconGlyph.Search, true),
                            Command = new Commands.Replace(mediaWindow, license, actions, Path.GetFileName(unlocatedClips.First().DiskPath)),
                            CommandParameter = unlocatedClips.First()
                        });
                    }
                    else
                    {
                        contextMenu.Items.Add(new MenuItem()
                        {
                            Header = "Locate...",
                            Icon = new MenuItemIcon(FontIconGlyph.Search, true),
                            Command = new Commands.Relocate(mediaWindow, license, actions),
                            CommandParameter = unlocatedClips.AsReadOnly()
                        });
                    }
                    
                    contextMenu.Items.Add(new Separator());
                }
                
                // Correction, LUT and Gamma entries appear only when at least one image clip is
                // selected.
                List<IImageClip> selectedImageClips = SelectedItems.OfType<IImageClip>().ToList();
                if (selectedImageClips.Any())
                {
                    if (selectedImageClips.Count == 1)
                    {
                        // Copy is offered for a single clip only, and is disabled unless its
                        // correction state has changes.
                        contextMenu.Items.Add(new MenuItem()
                        {
                            Header = "Copy Correction State",
                            Icon = new MenuItemIcon(FontIconGlyph.Copy, true),
                            IsEnabled = selectedImageClips.First().CorrectionState.HasChanges,
                            Command = new Lambda(() =>
                            {
                                // The lambda reads the captured list when clicked, so it copies
                                // from the clip that was selected when the menu was built.
                                IImageClip clip = selectedImageClips.First();
                                App.Instance.Clipboard = new CorrectionState(clip.CorrectionState);
                            })
                        });
                    }

                    // Paste is offered only while the clipboard holds a CorrectionState, and it
                    // applies to every selected image clip.
                    if (App.Instance.Clipboard is CorrectionState)
                    {
                        contextMenu.Items.Add(new MenuItem()
                        {
                            Header = "Paste Correction State",
                            Icon = new MenuItemIcon(FontIconGlyph.Paste, true),
                            Command = new PasteCorrectionState(App.Instance, actions),
                            CommandParameter = selectedImageClips.AsReadOnly()
                        });
                    }

                    contextMenu.Items.Add(new MenuItem()
                    {
                        Header = "Clear Correction State",
                        Command = new Commands.ResetCorrectionState(App.Instance, actions),
                        CommandParameter = selectedImageClips.AsReadOnly()
                    });

                    contextMenu.Items.Add(new Separator());

                    MenuItem lutMenuItem = new MenuItem()
                    {
                        Header = "LUT",
                        Icon = new MenuItemIcon(FontIconGlyph.Lut, false)
                    };
                    // The LUT submenu is filled from the selected image clips, with the license
                    // and actions passed to Menus.Lut.
                    Menus.Lut.Populate(lutMenuItem.Items, selectedImageClips, license, actions, mediaWindow);
                    contextMenu.Items.Add(lutMenuItem);

                    MenuItem gammaMenuItem = new MenuItem()
                    {
                        Header = "Gamma",
                        Icon = new MenuItemIcon(FontIconGlyph.Curve, false)
                    };
                    Menus.Gamma.Populate(gammaMenuItem.Items, selectedImageClips, license, actions);
                    contextMenu.Items.Add(gammaMenuItem);
                    
                    contextMenu.Items.Add(new Separator());
                }

                // Only video clips with IMetadata and a frame rate strictly above 30 qualify;
                // 59.94 passes, while 29.97 and exactly 30 do not. Clips without metadata are left
                // out.
                List<IVideoClip> fastVideoClips = SelectedItems.OfType<IVideoClip>().Where(c => c.Metadata is IMetadata metadata && metadata.Framerate.ToDouble() > 30.0).ToList();
                if (fastVideoClips.Any())
                {
                    MenuItem slowMotionMenuItem = new MenuItem()
                    {
                        Header = "Slow Motion",
                        Icon = new MenuItemIcon(FontIconGlyph.SlowMotion, false)
                    };
                    // The Slow Motion submenu receives the qualifying clips together with the
                    // window's monitor.
                    Menus.SlowMotion.Populate(slowMotionMenuItem.Items, fastVideoClips, actions, mediaWindow.Monitor);
                    contextMenu.Items.Add(slowMotionMenuItem);
                    
                    contextMenu.Items.Add(new Separator());
                }

                // A HashSet removes duplicate publishable items before they are marked for
                // publishing.
                HashSet<IPublishable> publishableItems = SelectedItems.OfType<IPublishable>().ToHashSet();
                if (publishableItems.Any())
                {
                    // Publish is enabled only when at least one selected publishable item is a
                    // locked clip and the publisher is not busy publishing. Clicking it opens the
                    // publish panel and marks the whole set.
                    contextMenu.Items.Add(new MenuItem()
                    {
                        Header = "Publish...",
                        Icon = new MenuItemIcon(FontIconGlyph.Launch, true),
                        IsEnabled = publishableItems.OfType<IClip>().Any(c => c.Status == ClipStatus.Locked) &&
                                    mediaWindow.Publisher.State != PublishState.Publishing,
                        Command = new Lambda(() =>
                        {
                            mediaWindow.PublishPanel.State = State.Open;
                            mediaWindow.PublishPanelTree.MarkForPublish(publishableItems);
                        })
                    });
                }
                
                // Remove is always added for item menus. It uses the window's command with no
                // parameter.
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(new MenuItem()
                {
                    Header = "Remove",
                    Icon = new MenuItemIcon(FontIconGlyph.Delete, true),
                    Command = mediaWindow.RemoveCommand
                });

                // These entries use the clicked item's context rather than SelectedItems. They
                // appear only when exactly one item is selected and the clicked item is a clip
                // with a disk path.
                if (SelectedItems.Count == 1 && dataContext as IClip is { } clip && clip.DiskPath != null)
                {
                    contextMenu.Items.Add(new Separator());
                    // Replace is passed no file name here, unlike the Locate entry for a single
                    // unlocatable clip.
                    contextMenu.Items.Add(new MenuItem()
                    {
                        Header = "Replace Clip...",
                        Icon = new MenuItemIcon(FontIconGlyph.Replace, false),
                        Command = new Commands.Replace(mediaWindow, license, actions, null),
                        CommandParameter = clip
                    });
                    
                    // The label follows the platform, and the entry is disabled while the clip
                    // cannot be located on disk.
                    contextMenu.Items.Add(new MenuItem()
                    {
                        Header = OperatingSystem.IsMacOS() ? "Show in Finder..." : "Show in Explorer...",
                        Icon = new MenuItemIcon(FontIconGlyph.Explorer, true),
                        IsEnabled = clip.Status != ClipStatus.Unlocatable,
                        Command = new Lambda(() => App.ShowInFileNavigator(clip.DiskPath!))
                    });
                }

                return contextMenu;
            }

            // A context that is not an item gives no menu.
            return null!;
        }

        protected override void UpdateSessionColumns(ItemTreeColumn[] columns)
        {
            // This stores the column list that OnLoaded reads to restore visibility.
            App.Instance.Session.MediaTreeColumns = columns;
        }
    }
}
