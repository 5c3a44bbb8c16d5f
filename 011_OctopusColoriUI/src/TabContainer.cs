/*
 * Builds a tabbed panel with a header strip docked at the top and a content strip docked below it.
 * The header strip is a horizontally scrolling row of TabHeader buttons. The content strip is a
 * horizontal row of TabItems, and only the active item is made visible. Tabs enter through AddTab,
 * or on the first load from TabItem descendants declared in the logical tree. Each TabHeader's
 * Activated event reaches OnTabActivated, which hides every other item and raises TabDeactivated
 * and TabActivated. AddTab, RemoveTab and RemoveAllTabs keep the TabItems list, the header row and
 * the content row in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;

namespace Octopus.Colori.UI;

public class TabContainer : DockPanel
{
    /// <summary>
    /// These are public delegate fields rather than events. OnTabActivated invokes them with the
    /// container as sender, and TabDeactivated fires for every non-active header, even ones that
    /// were already inactive.
    /// </summary>
    public EventHandler<TabItem> TabActivated;
    public EventHandler<TabItem> TabDeactivated;

    /// <summary>
    /// Counts OnLoaded calls so that declared tabs are adopted only on the first load.
    /// </summary>
    private uint loadCount;
    public IList<TabItem> TabItems { get; private set; }
    protected ScrollViewer TabHeaders { get; private set; }
    protected Grid TabHeadersContainer { get; private set; }
    protected DockPanel HeaderContent { get; private set; }
    protected StackPanel TabContent { get; set; }
    private double MaxTabHeaderWidth { get; set; } = double.PositiveInfinity;

    /// <summary>
    /// Set in OnLoaded to true only while the load counter is still zero, for subclasses to read.
    /// </summary>
    protected bool IsFirstLoad { get; private set; } = true;

    public TabContainer()
    {
        TabItems = new List<TabItem>();

        LastChildFill = true;
        HorizontalAlignment = HorizontalAlignment.Stretch;

        HeaderContent = new DockPanel
        {
            Background = Brushes.Transparent,
            Margin = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        HeaderContent.ContextRequested += OnTabBarContextRequested;
        DockPanel.SetDock(HeaderContent, Dock.Top);
        Children.Add(HeaderContent);

        TabHeadersContainer = new Grid
        {
            Margin = new Thickness(8, 0, 8, 8),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        TabHeadersContainer.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        TabHeaders = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 },
            Padding = new Thickness(0), Margin = new Thickness(0)
        };
        Grid.SetColumn(TabHeaders, 0);
        TabHeadersContainer.Children.Add(TabHeaders);
        (HeaderContent.Children as AvaloniaList<Control>).Add(TabHeadersContainer);

        TabContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            ClipToBounds = true
        };
        DockPanel.SetDock(TabContent, Dock.Bottom);
        Children.Add(TabContent);

        // Every bounds change sets the content strip and each tab item to the container's width,
        // so the one visible item fills it. AddTab applies the same width to new items.
        PropertyChanged += (s, e) =>
        {
            if (e.Property != BoundsProperty)
                return;
            TabContent.Width = Bounds.Width;
            foreach (var item in TabItems)
                item.Width = Bounds.Width;
        };
    }

    /// <summary>
    /// Hook for subclasses, fired when a context menu is requested on the header area. It does
    /// nothing here.
    /// </summary>
    protected virtual void OnTabBarContextRequested(object? sender, ContextRequestedEventArgs e)
    {
    }

    /// <summary>
    /// Clears both rows and replaces the list without raising any activation events.
    /// </summary>
    public void RemoveAllTabs()
    {
        TabContent.Children.Clear();
        if (TabHeaders.Content is StackPanel buttonContainer)
            buttonContainer.Children.Clear();
        TabItems = new List<TabItem>();
    }

    public void AddTab(TabItem tabItem, bool canReorder = true, uint? index = null, bool activate = true)
    {
        (TabContent.Children as AvaloniaList<Control>).Add(tabItem);
        tabItem.Width = Bounds.Width;
        tabItem.IsVisible = false;
        var tabHeader = new TabHeader(tabItem, canReorder);
        tabHeader.Activated += OnTabActivated;
        tabHeader.Reordered += OnTabReordered;
        var headers = TabHeaders.Content as StackPanel;
        // A header is inserted at the index only when that index is below the current header
        // count. For example, index 5 with 3 headers appends. TabItems is always appended, so its
        // order can differ from the header order.
        if (index != null && index < headers.Children.Count)
            headers.Children.Insert((int)index.Value, tabHeader);
        else
            headers.Children.Add(tabHeader);
        TabItems.Add(tabItem);
        // The item starts hidden. Showing it is left to the header's Active setter and the
        // Activated event that OnTabActivated handles. With activate false, the item stays hidden
        // until its header is activated.
        if (activate)
            tabHeader.Active = true;
    }

    public void HideTab(TabItem tabItem)
    {
        tabItem.IsVisible = false;
        var header = TabHeaderForItem(tabItem);
        if (header != null)
        {
            header.IsVisible = false;
            // If no other header is visible, nothing is activated and every item stays hidden.
            if (header.Active)
            {
                // The replacement is the first other header that is still visible.
                var other = (TabHeaders.Content as StackPanel).Children.OfType<TabHeader>().FirstOrDefault(h => h != header && h.IsVisible);
                if (other != null)
                    other.Active = true;
            }
        }
    }

    public void ShowTab(TabItem tabItem)
    {
        var header = TabHeaderForItem(tabItem);
        if (header != null)
        {
            header.IsVisible = true;
            // A header that is not active shows only its button, and its content stays hidden
            // until it is activated.
            if (header.Active) tabItem.IsVisible = true;
        }
    }

    public void RemoveTab(TabItem tabItem)
    {
        // Captured before the header is removed. It is null when the item has no header.
        var wasActive = TabHeaderForItem(tabItem)?.Active;
        TabContent.Children.Remove(tabItem);
        var headers = TabHeaders.Content as StackPanel;
        var header = headers.Children.OfType<TabHeader>().FirstOrDefault(h => h.TabItem == tabItem);
        if (header != null)
        {
            header.Activated -= OnTabActivated;
            header.Reordered -= OnTabReordered;
            headers.Children.Remove(header);
        }

        TabItems.Remove(tabItem);
        if (wasActive == true && headers.Children.OfType<TabHeader>().Any())
        {
            // After removing an active tab, the last remaining visible header takes over. If every
            // remaining header is hidden, none is activated.
            var lastVisible = headers.Children.OfType<TabHeader>().LastOrDefault(h => h.IsVisible);
            if (lastVisible != null)
                lastVisible.Active = true;
        }
    }

    public TabHeader? TabHeaderForItem(TabItem tabItem)
    {
        return (TabHeaders.Content as StackPanel).Children.OfType<TabHeader>().FirstOrDefault(h => h.TabItem == tabItem);
    }

    public void ActivateTab(TabItem tabItem)
    {
        var header = TabHeaderForItem(tabItem);
        if (header != null)
            header.Active = true;
    }

    /// <summary>
    /// OnLoaded can run again when the control is reattached. Only the first run adopts declared
    /// tabs.
    /// </summary>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        IsFirstLoad = loadCount == 0;
        if (IsFirstLoad)
        {
            // Add any declared XAML content tabs
            var declared = this.GetLogicalDescendants().OfType<TabItem>().Where(t => !TabItems.Contains(t)).ToList();
            TabItems = TabItems.Concat(declared).ToList();
            var headers = TabHeaders.Content as StackPanel;
            foreach (var tab in declared)
            {
                var header = new TabHeader(tab, true);
                // Only Activated is wired here, so OnTabReordered is not reached from these
                // headers.
                header.Activated += OnTabActivated;
                headers.Children.Add(header);
                tab.IsVisible = false;
                // Moves the item out of the outer DockPanel and into the content strip.
                Children.Remove(tab);
                (TabContent.Children as AvaloniaList<Control>).Add(tab);
            }

            // The last header becomes active. When no tabs were added before load, that is the
            // last declared tab.
            if (headers.Children.Count > 0)
                (headers.Children.Last() as TabHeader).Active = true;
        }

        loadCount++;
    }

    protected void OnTabActivated(object sender, TabHeader activeHeader)
    {
        var buttonContainer = TabHeaders.Content as StackPanel;
        foreach (var header in buttonContainer.Children.OfType<TabHeader>())
            if (activeHeader != header)
            {
                header.Active = false;
                header.TabItem.IsVisible = false;
                TabDeactivated?.Invoke(this, header.TabItem);
            }

        activeHeader.TabItem.IsVisible = true;
        TabActivated?.Invoke(this, activeHeader.TabItem);
    }

    /// <summary>
    /// Hook for subclasses, given the old and new index from a header's Reordered event.
    /// </summary>
    protected virtual void OnTabReordered(object sender, Tuple<int, int> oldNewIndex)
    {
    }
}
