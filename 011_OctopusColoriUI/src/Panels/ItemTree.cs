/*
 * Shows a project's items as a sortable, filterable hierarchy in an Avalonia TreeDataGrid and
 * reports the item count and current selection to listeners. Rebuild is the central path: it
 * counts matching top-level items, tears down the previous source and selection, builds a new
 * HierarchicalTreeDataGridSource, and adds the name column plus every registered optional column.
 * Setting Filter re-runs Rebuild against the project of the hosting window, and row selection
 * changes flow through OnSelectionChanged into SelectedItems and SelectedItemsChanged. Subclasses
 * supply default columns, fill ItemColumns and persist visible columns when the header context
 * menu changes them. Dropped files either open a project or are imported as media.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Selection;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.VisualTree;
using DotNext.Collections.Generic;
using Octopus.Colori.Core.Project;
using Octopus.Colori.UI.Commands;
using Octopus.Colori.UI.Windows;

namespace Octopus.Colori.UI.Panels;

public abstract class ItemTree : TreeDataGrid
{
    private string filter;
    private int itemCount;

    /// <summary>
    /// When true, the tree is dimmed and pointer presses and releases are swallowed in the tunnel
    /// phase, except on scroll bars and column headers.
    /// </summary>
    private bool isInteractionDisabled;

    /// <summary>
    /// Text filter applied to item names
    /// </summary>
    public string Filter
    {
        get => filter;
        set
        {
            if (value != filter)
            {
                filter = value;
                // Rebuilds only if the value actually differs, so assigning the same filter text
                // again does not recreate the source.
                OnFilterChanged();
            }
        }
    }

    public virtual bool IsInteractionDisabled
    {
        get => isInteractionDisabled;
        set
        {
            if (value != isInteractionDisabled)
            {
                isInteractionDisabled = value;
                // The opacity is read from the theme only at the moment the flag changes, so a
                // later theme change does not update an already dimmed tree.
                Opacity = isInteractionDisabled ? App.Instance.Theme.DisabledOpacity : 1;
            }
        }
    }

    public bool Empty => ItemCount == 0;

    /// <summary>
    /// Counts top-level items only: Rebuild sets it from root.Items, so children inside folders are
    /// not included.
    /// </summary>
    public int ItemCount
    {
        get => itemCount;
        private set
        {
            if (value != itemCount)
            {
                itemCount = value;
                ItemCountChanged?.Invoke(this, itemCount);
            }
        }
    }

    /// <summary>
    /// Replaced with a new list on every selection change rather than mutated, so a reference taken
    /// earlier keeps the old contents.
    /// </summary>
    public IList<IItem> SelectedItems { get; private set; }

    protected abstract ItemTreeColumn[] DefaultColumns { get; }
    protected abstract void UpdateSessionColumns(ItemTreeColumn[] columns);
    public event EventHandler<int> ItemCountChanged;
    public event EventHandler<IReadOnlyCollection<IItem>> SelectedItemsChanged;

    protected override Type StyleKeyOverride => typeof(TreeDataGrid);

    protected IDictionary<ItemTreeColumn, IItemTreeColumn> ItemColumns { get; set; }

    protected ItemTree()
    {
        SelectedItems = new List<IItem>();
        ItemColumns = new Dictionary<ItemTreeColumn, IItemTreeColumn>();
        // Direct and Bubble routing lets drops on the grid itself and on any row or cell inside it
        // reach the same handler.
        AddHandler<DragEventArgs>(DragDrop.DropEvent, OnDragDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler<DragEventArgs>(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ContextRequested += OnContextRequested;
        Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush();
        App.Instance.ThemeChanged += (_, _) =>
        {
            Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush();
        };
    }

    /// <summary>
    /// Resets the tree to no source. Listeners are notified of the emptied selection only if
    /// something was selected, and the count goes to zero, which raises ItemCountChanged when it
    /// was nonzero.
    /// </summary>
    public void Clear()
    {
        // ReSharper disable once InvertIf
        if (SelectedItems.Any())
        {
            SelectedItems.Clear();
            SelectedItemsChanged?.Invoke(this, SelectedItems.AsReadOnly());
        }
        
        if (Source != null)
        {
            if (Source is IDisposable s)
                s.Dispose();
        }

        Source = null;
        ItemCount = 0;
    }

    public IItem NextItem(IItem current) => GetSiblingByOffset(current, offset:1);

    public IItem PreviousItem(IItem current) => GetSiblingByOffset(current, offset:-1);

    /// <summary>
    /// Walks the source's flattened row list from the current item's row and returns the nearest
    /// row at the same indent. For rows A(0), A1(1), A2(1), B(0): offset 1 from A1 gives A2, but
    /// from A2 it meets B at depth 0 &lt; 1 and returns null. Offset -1 from A has no earlier row
    /// and also returns null.
    /// </summary>
    private IItem GetSiblingByOffset(IItem current, int offset)
    {
        // 1. Helper to get indent (handles null rows gracefully)
        int GetDepth(IRows rows, int index)
        {
            return rows[index] is HierarchicalRow<IItem> hRow ? hRow.Indent : 0;
        }

        // Only hierarchical sources carry indents, so any other source, or no source, yields null.
        if (Source is not HierarchicalTreeDataGridSource<IItem> hierarchicalSource) return null;
        // 2. Access the Model's Rows (Source of Truth)
        var modelRows = hierarchicalSource.Rows;

        int currentIndex = -1;
        int? currentDepth = null;

        // 3. Find the current item's index and depth
        for (int i = 0; i < modelRows.Count; i++)
        {
            if (modelRows[i] is IRow<IItem> r && r.Model == current)
            {
                currentIndex = i;
                currentDepth = modelRows[i].Model == null ? null : GetDepth(modelRows, i);
                break;
            }
        }

        // An item that is not in the rows, or whose row has no model, has no sibling.
        if (currentIndex < 0 || currentDepth == null) return null;

        // 4. Loop in the specified direction to find a sibling
        for (int i = currentIndex + offset; i >= 0 && i < modelRows.Count; i += offset)
        {
            int depth = GetDepth(modelRows, i);

            if (depth == currentDepth)
                return (modelRows[i] as IRow<IItem>)?.Model; // Found a sibling at the same level
            if (depth < currentDepth)
                break; // Crossed the parent boundary, stop looking
        }

        return null;
    }

    private void OnFilterChanged()
    {
        // The filter can only be applied when the tree sits in a project window that has a project
        // open. Otherwise the new text just waits for the next Rebuild.
        if (TopLevel.GetTopLevel(this) is IProjectWindow { Project: not null } window)
            Rebuild(window.Project);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Tunnel handlers run before the rows see the pointer, so marking the event handled here
        // stops clicks from changing selection or expanding folders while interaction is disabled.
        AddHandler(PointerPressedEvent, OnTunnelPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
        AddHandler(PointerReleasedEvent, OnTunnelPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private void OnTunnelPointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (IsInteractionDisabled && !IsEventFromScrollBar(e))
            e.Handled = true;
    }

    private void OnTunnelPointerReleased(object sender, PointerReleasedEventArgs e)
    {
        if (IsInteractionDisabled && !IsEventFromScrollBar(e))
            e.Handled = true;
    }

    /// <summary>
    /// Treats the scroll bar and column header, or anything inside them, as exempt, so a disabled
    /// tree can still be scrolled and its headers clicked.
    /// </summary>
    private static bool IsEventFromScrollBar(RoutedEventArgs e)
    {
        var visual = e.Source as Visual;
        return visual?.FindAncestorOfType<ScrollBar>() is not null
               || visual is ScrollBar
               || visual?.FindAncestorOfType<TreeDataGridColumnHeader>() is not null
               || visual is TreeDataGridColumnHeader;
    }

    /// <summary>
    /// Called after the new source has its selection set up but before any columns are added.
    /// </summary>
    protected virtual void OnSourceCreated(HierarchicalTreeDataGridSource<IItem> source)
    {
        /* used by subclasses */
    }

    /// <summary>
    /// Filtering matches item names case-insensitively at each level separately. A folder whose own
    /// name does not match is hidden with all its contents, even if some of its children would
    /// match.
    /// </summary>
    public void Rebuild(Core.Project.File root)
    {
        var useFilter = !string.IsNullOrWhiteSpace(Filter);

        ItemCount = useFilter
            ? root.Items.Count(i => i.Name.Contains(Filter, StringComparison.OrdinalIgnoreCase))
            : root.Items.Count;

        // The old source is unsubscribed before disposal so its selection model no longer feeds
        // OnSelectionChanged.
        if (Source != null)
        {
            if (Source is HierarchicalTreeDataGridSource<IItem> oldSource && oldSource.RowSelection != null)
                oldSource.RowSelection.SelectionChanged -= OnSelectionChanged;
            if (Source is IDisposable d)
                d.Dispose();
        }
        
        // ReSharper disable once InvertIf
        if (SelectedItems.Any())
        {
            SelectedItems.Clear();
            SelectedItemsChanged?.Invoke(this, SelectedItems.AsReadOnly());
        }

        var dataSource = useFilter
            ? root.Items.Where(i => i.Name.Contains(Filter, StringComparison.OrdinalIgnoreCase))
            : root.Items;

        // ReSharper disable once SuspiciousTypeConversion.Global
        var hierarchicalSource = new HierarchicalTreeDataGridSource<IItem>(dataSource);

        // Multi-select is turned on before the handler is attached, and both are in place before
        // the source is assigned.
        hierarchicalSource.RowSelection.SingleSelect = false;
        hierarchicalSource.RowSelection.SelectionChanged += OnSelectionChanged;

        OnSourceCreated(hierarchicalSource);

        // Decides whether a row gets an expander. With a filter, a folder whose children all fail
        // the filter shows no expander even though it is not empty.
        Func<IItem, bool> itemHasChildren = item =>
            item is IFolder { Items: var sub } && (useFilter ? sub.Any(i => i.Name.Contains(Filter, StringComparison.OrdinalIgnoreCase)) : sub.Any());

        IReadOnlyList<IItem> ItemChildren(IItem item)
        {
            // Non-folders return null, meaning no children. A filtered folder gets a new list each
            // time, while an unfiltered folder returns its own Items collection.
            return item is IFolder { Items: var i } ? (useFilter ? i.Where(i => i.Name.Contains(Filter, StringComparison.OrdinalIgnoreCase)).ToList() : i) : null;
        }

        var nameColumnOptions = new TemplateColumnOptions<IItem>
        {
            CanUserSortColumn = true,
            CompareAscending = (x, y) => x.Name.CompareTo(y.Name),
            CompareDescending = (x, y) => y.Name.CompareTo(x.Name),
        };

        var nameColumn = new TemplateColumn<IItem>(
            "Name",
            new FuncDataTemplate<IItem>((item, _) =>
            {
                // A null item renders no cell at all.
                if (item == null)
                    return null;
                var nameCell = new Grid
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left,
                };

                nameCell.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                // The icon column sizes to its content and the star column takes the rest, so long
                // names are trimmed at the start with an ellipsis rather than pushing the icon
                // away.
                nameCell.ColumnDefinitions.Add(new ColumnDefinition(1f, GridUnitType.Star));

                var icon = new FontIcon
                {
                    Icon = item.ItemTypeIcon(),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Filled = false,
                    FontSize = 18,
                    Margin = new Thickness(0, -2, 0, 0),
                    Padding = new Thickness(0, 0, 5, 0),
                    Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
                };
                
                Grid.SetColumn(icon, 0);

                var title = new TextBlock
                {
                    Text = item.Name,
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.LeadingCharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
                };
                
                // Each cell built by this template subscribes to the app-wide theme event only
                // while it is attached to the visual tree.
                void OnThemeChanged(object? sender, Core.ITheme theme)
                {
                    title.Foreground = theme.DefaultTextColor.ToAvaloniaBrush();
                    icon.Foreground = theme.DefaultTextColor.ToAvaloniaBrush();
                }

                nameCell.AttachedToVisualTree += (_, _) =>
                {
                    // Reapplying the current theme on attach covers a theme change that happened
                    // while the cell was detached and not subscribed.
                    OnThemeChanged(null, App.Instance.Theme);
                    App.Instance.ThemeChanged += OnThemeChanged;
                };
                nameCell.DetachedFromVisualTree += (_, _) => App.Instance.ThemeChanged -= OnThemeChanged;
                
                var toolTip = item.Metadata?.ToolTip;
                // The tooltip always shows the full name, which may be trimmed in the cell,
                // followed by the metadata tooltip on a second line when there is one.
                if (!string.IsNullOrEmpty(toolTip))
                    ToolTip.SetTip(title, item.Name + "\n" + toolTip);
                else
                    ToolTip.SetTip(title, item.Name);

                Grid.SetColumn(title, 1);
                
                nameCell.Children.Add(icon);
                nameCell.Children.Add(title);

                return nameCell;
            }), options: nameColumnOptions);

        hierarchicalSource.Columns.Add(new HierarchicalExpanderColumn<IItem>(nameColumn, ItemChildren,
            x => itemHasChildren(x)));
        
        // Optional columns are added in the order of the ItemTreeColumn enum values. Columns not
        // registered in ItemColumns are skipped, and AddIfVisible leaves out hidden ones.
        foreach (var column in Enum.GetValues(typeof(ItemTreeColumn)).Cast<ItemTreeColumn>())
        {
            if (ItemColumns.ContainsKey(column))
                ItemColumns[column].AddIfVisible(hierarchicalSource.Columns);
        }

        // Assigning the source last means the grid first sees it fully configured.
        Source = hierarchicalSource;
    }

    public void Deselect(IItem item)
    {
        // Without a selection model there is nothing to deselect.
        if (RowSelection == null)
            return;
        // SelectedItems and SelectedIndexes are read as parallel lists, so the position of the
        // matching item gives the index to deselect. Only the first match is removed.
        for (int i = 0; i < RowSelection.SelectedItems.Count; ++i)
        {
            if (RowSelection.SelectedItems[i] != item)
                continue;
            RowSelection.Deselect(RowSelection.SelectedIndexes[i]);
            break;
        }
    }

    public void Select(IItem item)
    {
        // Batching makes clearing and reselecting arrive as one selection change. If the item is
        // not found, the selection simply ends up empty.
        RowSelection?.BeginBatchUpdate();
        RowSelection?.Clear();
        if (Source is HierarchicalTreeDataGridSource<IItem> hierarchicalSource)
        {
            for (int i = 0; i < hierarchicalSource.Rows.Count; i++)
            {
                if (hierarchicalSource.Rows[i].Model != item)
                    continue;
                RowSelection?.Select(i);
                break;
            }
        }

        RowSelection?.EndBatchUpdate();
    }

    public void SelectAll()
    {
        RowSelection?.BeginBatchUpdate();
        // This selects indices 0 to ItemCount-1. The row selection takes them as model index
        // paths, not rows, so every top-level item is selected whether folders are expanded or not.
        Enumerable.Range(0, ItemCount).ForEach(i => RowSelection?.Select(i));
        RowSelection?.EndBatchUpdate();
    }

    public void ForceUpdate()
    {
        // Setting Source to null and back makes the grid discard and recreate its rows for the
        // same source.
        void Update()
        {
            var source = Source;
            Source = null;
            Source = source;
        }

        // On the UI thread this runs at once. From another thread it is posted and the caller
        // returns immediately, and nothing is posted when there is no source at call time.
        if (Dispatcher.UIThread.CheckAccess())
            Update();
        else if (Source != null)
            Dispatcher.UIThread.Post(() => Update());
    }

    /// <summary>
    /// Unlike ForceUpdate, this blocks the caller until the UI thread has rebuilt the rows. The
    /// rebuild is queued behind the layout already pending, so it is not swallowed by the first
    /// layout of a source that was just built.
    /// </summary>
    public void ForceQueuedUpdate()
    {
        // With no source the call returns at once without waiting on the UI thread.
        if (Source != null)
            Dispatcher.UIThread.Invoke(() =>
            {
                var source = Source;
                Source = null;
                Source = source;
            }, DispatcherPriority.Default);
    }

    /// <summary>
    /// Copies index paths rather than items, so the result matches only when both trees hold the
    /// same rows in the same order. A tree with no selection model on the source side is left
    /// unchanged.
    /// </summary>
    public void CopySelectionFrom(ItemTree from)
    {
        if (from.RowSelection != null)
        {
            RowSelection?.BeginBatchUpdate();
            RowSelection?.Clear();
            foreach (var idx in from.RowSelection.SelectedIndexes)
                RowSelection?.Select(idx);
            RowSelection?.EndBatchUpdate();
        }
    }

    private void OnSelectionChanged(object sender, TreeSelectionModelSelectionChangedEventArgs<IItem> e)
    {
        // OfType drops any selected entries that are not IItem.
        SelectedItems = RowSelection.SelectedItems.OfType<IItem>().ToList();
        SelectedItemsChanged?.Invoke(this, SelectedItems.AsReadOnly());
    }

    private void OnContextRequested(object sender, ContextRequestedEventArgs e)
    {
        // Only sources that expose a data context can produce a menu. When no menu is built the
        // event stays unhandled for other handlers.
        if (e.Source is IDataContextProvider dataContextProvider)
        {
            var menu = PrepareContextMenu(dataContextProvider);
            if (menu != null)
            {
                menu.Open(this);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Builds a menu only when the request comes from within a column header. Row context menus are
    /// left to overrides.
    /// </summary>
    protected virtual ContextMenu PrepareContextMenu(IDataContextProvider dataContextProvider)
    {
        if (dataContextProvider is Control source && source.FindLogicalAncestorOfType<TreeDataGridColumnHeader>() != null)
        {
            var menu = new ContextMenu();
            foreach (var column in ItemColumns)
            {
                menu.Items.Add(new MenuItem
                {
                    Header = column.Key.Label(),
                    ToggleType = MenuItemToggleType.CheckBox,
                    StaysOpenOnClick = true,
                    IsChecked = column.Value.Visible,
                    Command = new Lambda(() =>
                    {
                        // These commands cast Source to the hierarchical type, so they assume the
                        // tree has been built by Rebuild.
                        column.Value.Visible = !column.Value.Visible;
                        if (column.Value.Visible)
                            column.Value.Add(((HierarchicalTreeDataGridSource<IItem>)Source).Columns);
                        else
                            column.Value.Remove(((HierarchicalTreeDataGridSource<IItem>)Source).Columns);
                        // After every toggle, the full set of currently visible columns is passed
                        // on for persistence.
                        UpdateSessionColumns(ItemColumns.Where(c => c.Value.Visible).Select(c => c.Key).ToArray());
                    }),
                });
            }
            
            menu.Items.Add(new Separator());
            
            menu.Items.Add(new MenuItem
            {
                Header = "Reset to Default",
                Command = new Lambda(() =>
                {
                    // First removes every visible optional column, then adds the defaults in
                    // DefaultColumns order. Every default must be a key in ItemColumns, or the
                    // indexer throws.
                    foreach (var column in ItemColumns)
                    {
                        if (column.Value.Visible)
                            column.Value.Remove(((HierarchicalTreeDataGridSource<IItem>)Source).Columns);
                        column.Value.Visible = false;
                    }
                    
                    foreach (var column in DefaultColumns)
                    {
                        ItemColumns[column].Visible = true;
                        ItemColumns[column].Add(((HierarchicalTreeDataGridSource<IItem>)Source).Columns);
                    }
                    
                    UpdateSessionColumns(ItemColumns.Where(c => c.Value.Visible).Select(c => c.Key).ToArray());
                }),
            });
            
            return menu;
        }

        return null;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        var files = e.Data.GetFiles();
        // Any file drag is offered as a move unless every file is an effect file. A mix of effect
        // and media files is still accepted.
        var move = files != null && files.Any();

        if (move && files != null && files.All(f => Path.GetExtension(f.Path.LocalPath).ToLower() == ".colori-effect"))
            move = false;
        
        e.DragEffects = move ? DragDropEffects.Move : DragDropEffects.None;
        // Handled is set even when the effect is None, so the drag does not bubble to ancestors.
        e.Handled = true;
    }

    private void OnDragDrop(object sender, DragEventArgs e)
    {
        var window = VisualRoot as IProjectWindow;
        var files = e.Data.GetFiles();
        if (files == null)
            return;
        var paths = new List<Uri>();
        foreach (var f in files)
            paths.Add(f.Path);

        // A single file with the project extension, compared case-insensitively, is opened as a
        // project instead of being imported.
        if (paths.Count == 1 && Path.GetExtension(paths[0].LocalPath).ToLower() == $".{Core.Project.File.Extension}")
        {
            // Import Project
            window.TryOpen(paths[0]);
            e.Handled = true;
            return;
        }

        // When CheckMediaForImport returns false, the drop is consumed without importing anything.
        if (!window.CheckMediaForImport(paths))
        {
            e.Handled = true;
            return;
        }

        // Media dropped with no project open first creates a new project to receive it.
        if (window.Project == null)
            window.NewProject(null);
        var payload = new DragDropPayload(paths);
        // The payload is passed by reference, so OnDragDrop may replace it. A false result shows
        // an invalid-media popup.
        if (!window.Project.OnDragDrop(window.Actions, App.Instance.License, sender, ref payload, App.Instance.Session.RecentImports))
            window.ShowPopup("Failed to import invalid media", "Invalid Media");
        e.Handled = true;
    }
}
