/*
 * Hosts the media tree for the project open in the window: on load it finds the tree and its info
 * text by name, subscribes to the window's project opened and closed events, and opens the panel
 * after a short delay. Project item changes rebuild the tree and switch the import prompt on or
 * off, while item property changes refresh the tree at once when the panel is open or mark it
 * dirty for the next opening. Tree selection drives the header's playback source and is then
 * re-raised to listeners. During an import or drag and drop, a single added clip is selected as
 * soon as it is healthy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Project;
using Octopus.Colori.UI.Commands;
using Octopus.Colori.UI.Windows;

namespace Octopus.Colori.UI.Panels;

public class Media : Panel
{
    /// <summary>
    /// Builds a new array on every access, so a caller can change its copy without affecting anyone
    /// else.
    /// </summary>
    public static ItemTreeColumn[] DefaultColumns => new ItemTreeColumn[]
    {
        ItemTreeColumn.Status,
        ItemTreeColumn.ColorCorrection,
        ItemTreeColumn.Dimensions,
        ItemTreeColumn.Framerate,
        ItemTreeColumn.Duration
    };

    /// <summary>
    /// Raised after the panel has handled a tree selection change, carrying the items the tree
    /// passed in.
    /// </summary>
    public event EventHandler<IReadOnlyCollection<IItem>>? SelectedItemsChanged;

    public MediaTree? Tree { get; private set; }

    TextBlock TreeInfo { get; set; }

    /// <summary>
    /// Set when item properties change while the panel is not open; OnOpened clears it after one
    /// forced tree update.
    /// </summary>
    bool TreeDirty { get; set; }

    /// <summary>
    /// The single Pending clip added during an import or drag and drop, watched until its Status
    /// changes.
    /// </summary>
    IClip? PendingClip { get; set; }

    /// <summary>
    /// Starts true and is cleared by the first ShowHowTo call, so the greeting text appears once
    /// per panel.
    /// </summary>
    bool ShowGreeting { get; set; }

    public Media() : base()
    {
        Title = "Media";
        Icon = FontIconGlyph.Media;
        ShowGreeting = true;
    }

    public override void SelectAll()
    {
        Tree?.SelectAll();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        // Tree
        Tree = this.FindControlByName<MediaTree>("MediaPanelTree");
        Tree.SelectedItemsChanged += OnTreeSelectionChanged;
        Tree.ItemCountChanged += (s, itemCount) =>
        {
            // Select all is offered only while the tree holds at least one item.
            CanSelectAll = itemCount != 0;
        };

        // Info
        TreeInfo = this.FindControlByName<TextBlock>("MediaPanelTreeInfo");
        TreeInfo.Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush();
        App.Instance.ThemeChanged += (s, theme) =>
        {
            TreeInfo.Foreground = theme.DefaultTextColor.ToAvaloniaBrush();
        };
        base.OnLoaded(e);

        // Count text: 0 clears the text, 1 shows "1 item", and 5 shows "5 items".
        Tree.ItemCountChanged += (s, count) =>
        {
            if (TreeInfo != null)
            {
                switch (count)
                {
                    case 0:
                        TreeInfo.Text = null;
                        break;
                    case 1:
                        TreeInfo.Text = "1 item";
                        break;
                    default:
                        TreeInfo.Text = $"{count} items";
                        break;
                }
            }
        };
        Tree.VerticalAlignment = VerticalAlignment.Stretch;

        // Project events
        var window = VisualRoot as IProjectWindow;
        window.ProjectOpened += OnProjectOpened;
        window.ProjectClosed += OnProjectClosed;

        // Opens the panel 400 ms after load, on the UI dispatcher.
        DispatcherTimer.RunOnce(() => { State = State.Open; }, TimeSpan.FromMilliseconds(400), DispatcherPriority.Default);

        ShowHowTo();
    }

    protected override void OnOpened()
    {
        base.OnOpened();

        // Applies the updates that were skipped while the panel was closed.
        if (TreeDirty)
        {
            Tree?.ForceUpdate();
            TreeDirty = false;
        }

        var window = TopLevel.GetTopLevel(this) as ProjectWindow;

        // With no monitor source the selection is cleared; otherwise the monitor's clip is
        // selected, but only if it is not already among the selected items.
        if (window?.Monitor.Source == null)
        {
            Tree?.RowSelection?.Clear();
        }
        else
        {
            var clip = window?.Monitor?.Source?.Clip;

            if (clip != null && !Tree.SelectedItems.Contains(clip))
            {
                Tree.Select(clip);
            }
        }
    }

    void OnTreeSelectionChanged(object sender, IReadOnlyCollection<IItem> e)
    {
        if (Tree != null && Tree.SelectedItems.Any())
        {
            // Only the first selected item is considered, and only if it is a clip.
            if (Tree.SelectedItems[0] is IClip clip)
            {
                clip.Touch();

                // The header changes only when this clip differs from what it is already playing:
                // Pending clips are deselected, Healthy ones become the source, and any other
                // status clears playback.
                if (this.PanelHeader is PlaybackPanelHeader panelHeader && clip != panelHeader.PlaybackSource)
                {
                    switch (clip.Status)
                    {
                        case ClipStatus.Pending:
                            Tree.Deselect(clip);
                            break;
                        case ClipStatus.Healthy:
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
            if (this.PanelHeader is PlaybackPanelHeader panelHeader)
            {
                panelHeader.PlaybackSource = null;
            }
        }

        // Raised in every case, after the header has been updated.
        SelectedItemsChanged?.Invoke(this, e);
    }

    void OnProjectOpened(File project)
    {
        // OnProjectClosed removes these same three handlers.
        project.NestedItemsChanged += OnProjectItemsChanged;
        project.NestedPropertyChanged += OnProjectItemPropertyChanged;
        project.ItemsAdded += OnProjectItemsAdded;

        Tree?.Rebuild(project);

        if (project.Items.Any())
        {
            HideHowTo();
        }
        else
        {
            ShowHowTo();
        }
    }

    /// <summary>
    /// Unsubscribes from the project, then clears the count text, the tree and the playback source.
    /// </summary>
    void OnProjectClosed(File project)
    {
        project.ItemsAdded -= OnProjectItemsAdded;
        project.NestedItemsChanged -= OnProjectItemsChanged;
        project.NestedPropertyChanged -= OnProjectItemPropertyChanged;

        if (TreeInfo != null)
        {
            TreeInfo.Text = null;
        }

        Tree?.Clear();

        if (this.PanelHeader is PlaybackPanelHeader panelHeader)
        {
            panelHeader.PlaybackSource = null;
        }
    }

    void OnClipPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only Status changes matter, and the handler detaches on the first one whatever the new
        // status is, so each watched clip is handled once.
        if (e.PropertyName == nameof(IClip.Status))
        {
            if (sender is IClip clip)
            {
                clip.PropertyChanged -= OnClipPropertyChanged;

                // A clip that is no longer the pending one only detaches.
                if (clip == PendingClip)
                {
                    if (clip.Status == ClipStatus.Healthy)
                    {
                        // The selection is posted to the UI thread dispatcher instead of running
                        // on the thread that raised the change.
                        Dispatcher.UIThread.Post(() =>
                        {
                            Tree?.Select(clip);
                        });
                    }

                    // Cleared for any new status, so a clip that does not become Healthy is never
                    // selected later.
                    PendingClip = null;
                }
            }
        }
    }

    void OnProjectItemsAdded(IReadOnlyList<IItem> items)
    {
        if (VisualRoot is ProjectWindow window)
        {
            // Because && binds tighter than ||, this reads as (import in progress) or (drag and
            // drop in progress); other additions leave the panel alone.
            if (window.ImportCommand is Import import && import.ImportInProgress || window.Project?.DragDropInProgress == true)
            {
                // Open this panel if it was closed
                if (State == State.Closed)
                {
                    State = State.Open;
                }

                // If a single, pending clip is added while an import or drag and drop is in progress, we 'mark the clip as pending'
                // to automatically select it once it's healthy
                if (items.OfType<IClip>().Count() == 1)
                {
                    // The first added item must itself be the clip, so a batch such as a folder
                    // followed by one clip selects nothing.
                    if (items.FirstOrDefault() is IClip clip)
                    {
                        // Pending clip, mark current clip as pending (=> selection on healthy clip status change)
                        if (clip.Status == ClipStatus.Pending)
                        {
                            PendingClip = clip;

                            clip.PropertyChanged += OnClipPropertyChanged;
                        }
                        else if (clip.Status == ClipStatus.Healthy)
                        {
                            Tree?.Select(clip);
                        }
                    }
                }
            }
        }
    }

    void OnProjectItemPropertyChanged(object sender, EventArgs e)
    {
        if (State == State.Open)
        {
            // An open panel refreshes through the queued update; a closed one only records that it
            // is dirty.
            Tree?.ForceQueuedUpdate();
        }
        else
        {
            TreeDirty = true;
        }
    }

    void OnProjectItemsChanged(object sender, EventArgs e)
    {
        // The sender is taken to be the project File that raised the change.
        var project = sender as File;

        Tree?.Rebuild(project);

        if (project.Items.Any())
        {
            HideHowTo();
        }
        else
        {
            ShowHowTo();
        }
    }

    void ShowHowTo()
    {
        // The first call shows the greeting text, and later calls show the default import prompt.
        if (ShowGreeting)
        {
            ShowHowToImport("Hi, [import media] to get started.");
            ShowGreeting = false;
        }
        else
        {
            ShowHowToImport();
        }
    }
}
