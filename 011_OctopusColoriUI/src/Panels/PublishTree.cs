/*
 * Shows project items in a tree grid with an extra checkbox column for choosing which publishable
 * items are published, and keeps the ItemsToPublish set in step with each item's Publish flag. The
 * set is rebuilt from those flags whenever a grid source is created. After that, the header
 * checkbox, the row checkboxes, the context menu and MarkForPublish all change it, and each of
 * these paths raises ItemsToPublishChanged with the same set instance. Column visibility is
 * restored from the session when the tree loads and is saved back through UpdateSessionColumns,
 * and publisher progress events redraw the rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Primitives;
using DotNext.Collections.Generic;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Octopus.Colori.Core.Publish;
using Octopus.Colori.UI.Commands;
using Project = Octopus.Colori.Core.Project;

namespace Octopus.Colori.UI.Panels;

public class PublishTree : ItemTree {

  /// <summary>
  /// Disables the header checkbox together with the rest of the tree; the checkbox stays null until
  /// a source has been created, hence the check.
  /// </summary>
  public override bool IsInteractionDisabled {
    get => base.IsInteractionDisabled;
    set {
      base.IsInteractionDisabled = value;
      if (ColumnCheckBox is not null)
        ColumnCheckBox.IsEnabled = !value;
    }
  }
  /// <summary>
  /// The same set instance is handed to every ItemsToPublishChanged handler, so a handler that
  /// keeps it will also see later changes.
  /// </summary>
  public HashSet<IPublishable> ItemsToPublish { get; }
  public event EventHandler<HashSet<IPublishable>> ItemsToPublishChanged;

  protected override Type StyleKeyOverride => typeof(TreeDataGrid);
  protected override ItemTreeColumn[] DefaultColumns => Publish.DefaultColumns;

  private CheckBox ColumnCheckBox { get; set; }

  //==========================================================================

  public PublishTree() {
    ItemsToPublish = [];
    // Maps each optional column to its renderer; OnLoaded hides them all and then shows only the
    // ones stored in the session.
    ItemColumns = new Dictionary<ItemTreeColumn, IItemTreeColumn>() {
      { ItemTreeColumn.Status, new ItemTreeStatusColumn(false) },
      { ItemTreeColumn.ColorCorrection, new ItemTreeCorrectionColumn(true) },
      { ItemTreeColumn.Dimensions, new ItemTreeTextColumn(ItemTreeColumn.Dimensions, true) },
      { ItemTreeColumn.Framerate, new ItemTreeTextColumn(ItemTreeColumn.Framerate, true) },
      { ItemTreeColumn.Duration, new ItemTreeTextColumn(ItemTreeColumn.Duration, true) },
      { ItemTreeColumn.Lut, new ItemTreeTextColumn(ItemTreeColumn.Lut, true) },
      { ItemTreeColumn.Gamma, new ItemTreeTextColumn(ItemTreeColumn.Gamma, true) },
      { ItemTreeColumn.Codec, new ItemTreeTextColumn(ItemTreeColumn.Codec, true) },
      { ItemTreeColumn.Audio, new ItemTreeTextColumn(ItemTreeColumn.Audio, true) },
      { ItemTreeColumn.StartTimecode, new ItemTreeTextColumn(ItemTreeColumn.StartTimecode, true) },
      { ItemTreeColumn.PlaybackRate, new ItemTreeTextColumn(ItemTreeColumn.PlaybackRate, true) },
    };
  }

  //==========================================================================

  public void MarkForPublish(IReadOnlySet<IPublishable> items) {
    // Does nothing until a hierarchical source exists.
    if (Source is not HierarchicalTreeDataGridSource<Project.IItem> source)
      return;
    // Flags are set by membership in items, so an item that is in items but not in the source
    // still ends up in ItemsToPublish.
    source.Items.OfType<IPublishable>().ForEach(p => p.Publish = items.Contains(p));
    ItemsToPublish.Clear();
    ItemsToPublish.UnionWith(items);
    ItemsToPublishChanged?.Invoke(this, ItemsToPublish);
    ForceUpdate();
  }

  //==========================================================================

  protected override void OnLoaded(RoutedEventArgs e) {
    base.OnLoaded(e);
    // Hide every column first so that only the columns saved in the session are shown; if none are
    // saved, all of them stay hidden.
    ItemColumns.ForEach(c => c.Value.Visible = false);
    if (App.Instance.Session.PublishTreeColumns is { } visibleColumns)
      visibleColumns.ForEach(c => ItemColumns[c].Visible = true);
    var window = TopLevel.GetTopLevel(this) as ProjectWindow;
    // Redraw the rows as the publisher starts, and as each item starts, fails or completes, so the
    // rows follow the running publish.
    window.Publisher.Started += (s, e) => ForceUpdate();
    window.Publisher.ItemStarted += (s, e) => ForceUpdate();
    window.Publisher.ItemFailed += (s, e) => ForceUpdate();
    window.Publisher.ItemCompleted += (s, e) => ForceUpdate();
  }

  protected override void OnSourceCreated(HierarchicalTreeDataGridSource<Project.IItem> source) {
    // Rebuild the set from the items' own Publish flags each time a new source is made.
    ItemsToPublish.Clear();
    source.Items.OfType<IPublishable>().ForEach(p => {
      if (p.Publish)
        ItemsToPublish.Add(p);
    });
    ItemsToPublishChanged?.Invoke(this, ItemsToPublish);
    var columnOptions = new TemplateColumnOptions<Project.IItem> {
      CanUserSortColumn = true,
      CanUserResizeColumn = false,
      MinWidth = new GridLength(26),
    };
    // Three-state header: with 5 publishable items, 0 chosen gives false, 5 chosen gives true, and
    // 2 chosen gives null, the indeterminate state.
    ColumnCheckBox = new CheckBox {
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
      IsChecked = ItemsToPublish.Count == 0 ? false : ItemsToPublish.Count == source.Items.OfType<IPublishable>().Count() ? true : null,
    };
    // A click applies the header's new state to every publishable item, with null treated as
    // false.
    ColumnCheckBox.Click += (sender, args) => {
      ItemsToPublish.Clear();
      source.Items.OfType<IPublishable>().ForEach(p => {
        p.Publish = ColumnCheckBox.IsChecked ?? false;
        if (p.Publish)
          ItemsToPublish.Add(p);
      });
      ItemsToPublishChanged?.Invoke(this, ItemsToPublish);
      // Setting Source to null and then back makes the grid rebuild its rows, so the row
      // checkboxes show the updated flags.
      Dispatcher.UIThread.Invoke(() => {
        var s = Source;
        Source = null;
        Source = s;
      });
    };
    var header = new Viewbox {
      Stretch = Stretch.Uniform,
      Width = 21,
      Height = 21,
      Margin = new(4, 0, 0, 0),
      Child = ColumnCheckBox
    };
    // Rows whose item is not IPublishable get no checkbox.
    var cellTemplate = new FuncDataTemplate<Project.IItem>((item, _) => {
      if (item is not IPublishable publishable)
        return null;
      var checkBox = new CheckBox {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
      };
      // The two-way binding writes the checkbox state into Publish; IsCheckedChanged then updates
      // the set and the header state.
      checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding {
        Source = publishable, Path = nameof(publishable.Publish), Mode = BindingMode.TwoWay,
      });
      checkBox.IsCheckedChanged += (sender, args) => OnItemCheckedChanged(source, publishable, checkBox.IsChecked ?? false);
      return new Viewbox {
        Stretch = Stretch.Uniform,
        Width = 21,
        Height = 21,
        Margin = new(3, 0, 0, 0),
        Child = checkBox
      };
    }, false);
    source.Columns.Add(new TemplateColumn<Project.IItem>(header, cellTemplate, null, new(20), columnOptions));
  }

  /// <summary>
  /// Adding an item already in the set, or removing one that is absent, leaves the set unchanged,
  /// so repeated events are harmless.
  /// </summary>
  private void OnItemCheckedChanged(HierarchicalTreeDataGridSource<Project.IItem> source, IPublishable publishable, bool isChecked) {
    if (isChecked)
      ItemsToPublish.Add(publishable);
    else
      ItemsToPublish.Remove(publishable);
    ItemsToPublishChanged?.Invoke(this, ItemsToPublish);
    UpdateColumnCheckBoxState(source);
  }

  private void UpdateColumnCheckBoxState(HierarchicalTreeDataGridSource<Project.IItem> source) {
    if (ColumnCheckBox is not null)
      ColumnCheckBox.IsChecked = ItemsToPublish.Count == 0 ? false : ItemsToPublish.Count == source.Items.OfType<IPublishable>().Count() ? true : null;
  }

  /// <summary>
  /// A menu from the base class takes precedence; otherwise a publish-specific menu is built here.
  /// </summary>
  protected override ContextMenu PrepareContextMenu(IDataContextProvider dataContextProvider) {
    if (base.PrepareContextMenu(dataContextProvider) is { } menu)
      return menu;
    var dataContext = dataContextProvider?.DataContext;
    // When the clicked element's DataContext is not an item, use its logical parent's DataContext
    // instead.
    if (dataContext is not Project.IItem && dataContextProvider is ILogical logical && logical.GetLogicalParent() is IDataContextProvider parent)
      dataContext = parent.DataContext;
    var window = VisualRoot as ProjectWindow;
    _ = App.Instance.License;
    _ = window.Actions;
    if (dataContext is Project.IItem item) {
      if (SelectedItems.Count == 0)
        return null;
      menu = new ContextMenu();
      // With one item selected, the entry toggles the clicked item and keeps the set and header in
      // step through OnItemCheckedChanged.
      if (SelectedItems.Count == 1) {
        if (item is IPublishable publishable) {
          menu.Items.Add(new MenuItem {
            Header = publishable.Publish ? "Unmark for Publish" : "Mark for Publish",
            Command = new Lambda(() => {
              publishable.Publish = !publishable.Publish;
              OnItemCheckedChanged((HierarchicalTreeDataGridSource<Project.IItem>)Source, publishable, publishable.Publish);
              ForceUpdate();
            })
          });
        }
      } else {
        // With several items selected, Mark appears only if some selected publishable item is
        // unmarked, and Unmark only if some is marked; both entries can appear.
        if (SelectedItems.OfType<IPublishable>().Any(p => !p.Publish)) {
          menu.Items.Add(new MenuItem {
            Header = "Mark for Publish",
            Command = new Lambda(() => {
              // Only the items that change are touched, so the set is updated directly without
              // going through OnItemCheckedChanged.
              SelectedItems.OfType<IPublishable>().Where(p => !p.Publish).ForEach(p => {
                p.Publish = true;
                ItemsToPublish.Add(p);
              });
              ItemsToPublishChanged?.Invoke(this, ItemsToPublish);
              UpdateColumnCheckBoxState((HierarchicalTreeDataGridSource<Project.IItem>)Source);
              ForceUpdate();
            })
          });
        }
        if (SelectedItems.OfType<IPublishable>().Any(p => p.Publish)) {
          menu.Items.Add(new MenuItem {
            Header = "Unmark for Publish",
            Command = new Lambda(() => {
              SelectedItems.OfType<IPublishable>().Where(p => p.Publish).ForEach(p => {
                p.Publish = false;
                ItemsToPublish.Remove(p);
              });
              ItemsToPublishChanged?.Invoke(this, ItemsToPublish);
              UpdateColumnCheckBoxState((HierarchicalTreeDataGridSource<Project.IItem>)Source);
              ForceUpdate();
            })
          });
        }
      }
      if (SelectedItems.Count == 1) {
        // Only clips that have a disk path get the file navigator entry.
        if (item is Project.IClip {DiskPath: not null} clip) {
          menu.Items.Add(new Separator());
          menu.Items.Add(new MenuItem {
            Header = OperatingSystem.IsMacOS() ? "Show in Finder..." : "Show in Explorer...",
            Icon = new MenuItemIcon(FontIconGlyph.Explorer, true),
            Command = new Lambda(() => App.ShowInFileNavigator(clip.DiskPath))
          });
        }
      }
      return menu;
    }
    return null;
  }

  /// <summary>
  /// Stores the visible columns in the session so that OnLoaded can restore them.
  /// </summary>
  protected override void UpdateSessionColumns(ItemTreeColumn[] columns) => App.Instance.Session.PublishTreeColumns = columns;

}
