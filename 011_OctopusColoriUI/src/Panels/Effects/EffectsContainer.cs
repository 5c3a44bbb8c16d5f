/*
 * Builds the effects tab bar for the project window: effect tabs with their headers, plus a scopes
 * button, an overflow menu button and an add button beside the headers. AddTabForEffect registers
 * each tab and records where the first custom-effect header sits, so custom-effect indices and
 * header positions can be converted in ReorderEffectTab and OnTabReordered. After load, the
 * container subscribes to the ancestor panel's target change; the stored target clip then gates
 * the paste, drop and reorder handlers. The add menu is rebuilt on every click from the effect
 * library and favorites, and each entry queues an action through the window's Actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Octopus.Colori.Authentication;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects.Library;
using Octopus.Colori.UI.Commands;
using Octopus.Colori.UI.Panels;
using Octopus.Colori.UI.Windows;

namespace Octopus.Colori.UI.Panels.Effects
{

public class EffectsContainer : TabContainer
{

  public IconButton ScopesButton { get; private set; }

  private IconButton MenuButton { get; set; }

  private IconButton AddButton { get; set; }

  private Panel Panel { get; set; }

  private IImageClip TargetClip { get; set; }

  /// <summary>
  /// Header position of the first custom-effect tab; header positions minus this give custom-effect
  /// indices. For example, with two non-custom headers added first, this is 2, and header position
  /// 4 is custom index 2.
  /// </summary>
  private UInt32 CustomEffectStartIndex { get; set; } = 0;

  /// <summary>
  /// Needed separately from the index because 0 is both the initial value and a valid recorded
  /// position.
  /// </summary>
  private bool IsCustomEffectStartIndexSet { get; set; } = false;

  public EffectsContainer() : base()
  {
    ScopesButton = new(FontIconGlyph.ScopesOff, filled: false, size: 26.0)
    {
      Margin = new(0, 0, -3, 0),
      Padding = new(0, 0, 0, 2),
      VerticalAlignment = VerticalAlignment.Bottom,
      IsVisible = false,
    };
    ToolTip.SetTip(ScopesButton, "Scopes");
    // Inserting at 0 rather than appending puts the scopes button first among the header's
    // children, while the dock setting keeps it at the right edge.
    HeaderContent.Children.Insert(0, ScopesButton);
    DockPanel.SetDock(ScopesButton, Dock.Right);

    // When in MarketingMode, only show the scopes button while the pointer is over it.
    if (App.Instance.Session.MarketingMode)
    {
      ScopesButton.Opacity = 0.0;
      ScopesButton.PointerEntered += (s, e) => ScopesButton.Opacity = 1.0;
      ScopesButton.PointerExited += (s, e) => ScopesButton.Opacity = 0.0;
    }


    // Menu button to quickly switch tabs when there are too many effects.
    TabHeadersContainer.ColumnDefinitions.Insert(0, new(GridLength.Auto));

    // Column 0 is inserted ahead of the existing columns, so the tab headers are moved to column 1
    // and the add button goes into column 2.
    MenuButton = new(FontIconGlyph.Down, true, size: 22.0)
    {
      Padding = new(0, 0, 4, 0),
    };
    MenuButton.IsVisible = false;
    MenuButton.Click += OnMenuButtonClick;
    Grid.SetColumn(MenuButton, 0);
    TabHeadersContainer.Children.Add(MenuButton);

    Grid.SetColumn(TabHeaders, 1);


    // Button to quickly add new effects.
    TabHeadersContainer.ColumnDefinitions.Add(new(GridLength.Auto));

    AddButton = new(FontIconGlyph.Add, true, size: 22.0)
    {
      Padding = new(8, 0, 0, 0),
    };
    AddButton.IsVisible = false;
    AddButton.Click += OnAddButtonClick;
    ToolTip.SetTip(AddButton, "Add Effect");
    Grid.SetColumn(AddButton, 2);
    TabHeadersContainer.Children.Add(AddButton);


    // Prompt watermark animations.
    TabActivated += (s, e) => 
    {
      // The watermark animation starts only for prompt effects whose custom effect has no Source
      // yet; deactivation stops it for every prompt effect.
      if (e.Child is PromptEffect promptEffect)
      {
        if (promptEffect.Effect is ICustomEffect customEffect)
        {
          if (customEffect.Source == null)
          {
            promptEffect.StartPromptWatermarkAnimation();
          }
        }
      }
    };
    TabDeactivated += (s, e) => 
    {
      if (e.Child is PromptEffect promptEffect)
      {
        promptEffect.StopPromptWatermarkAnimation();
      }
    };

    // Enable the menu button when tab headers overflow the container.
    TabHeaders.ScrollChanged += (s, e) => 
    {
      // Half a unit of tolerance keeps the menu hidden for near-equal widths: an extent of 300.3
      // against a viewport of 300 stays hidden, while 300.6 shows the button.
      MenuButton.IsVisible = TabHeaders.Extent.Width > TabHeaders.Viewport.Width + 0.5;
    };


    AddHandler(DragDrop.DropEvent, OnDragDrop);
    AddHandler(DragDrop.DragOverEvent, OnDragOver);
  }


  protected override void OnLoaded(RoutedEventArgs e)
  {
    base.OnLoaded(e);
    
    // The target subscription waits until load because the ancestor panel exists only once the
    // control is in the visual tree; until the first target change, TargetClip stays null.
    Panel = this.GetVisualAncestors().OfType<Panel>().FirstOrDefault();
    (Panel as Color).TargetChanged += OnTargetChanged;
  }


  public void AddTabForEffect(TabItem tabItem, IEffect effect, IImageClip targetClip)
  {
    TabContent.Children.Add(tabItem);
    // The new tab item is sized to the container's current width and hidden until its header
    // activates it.
    tabItem.Width = Bounds.Width;
    tabItem.IsVisible = false;

    var window = VisualRoot as ProjectWindow;
    // The header takes the window's action list so that header-driven operations are recorded
    // there.
    var tabHeader = new EffectTabHeader(tabItem, effect, targetClip, window.Actions);
    tabHeader.Activated += OnTabActivated;
    tabHeader.Reordered += OnTabReordered;

    var headersContainer = (TabHeaders.Content as StackPanel);
    headersContainer.Children.Add(tabHeader);

    // The first custom header fixes the offset once, including when it sits at position 0.
    if (effect is ICustomEffect && !IsCustomEffectStartIndexSet)
    {
      CustomEffectStartIndex = (uint)headersContainer.Children.IndexOf(tabHeader);
      IsCustomEffectStartIndexSet = true;
    }
    
    TabItems.Add(tabItem);

    // Activating the new header and clearing Selected on every other header leaves the newest tab
    // as the only selected one.
    tabHeader.Active = true;
    (headersContainer
      .Children
      .OfType<EffectTabHeader>()
      .Where(h => h != tabHeader)
      .ToList())
      .ForEach((h) => h.Selected = false);
  }


  /// <summary>
  /// Returns null when the header panel is not a StackPanel or no header holds this exact effect
  /// instance.
  /// </summary>
  public EffectTabHeader TabHeaderForEffect(IEffect effect)
  {
    var headersContainer = (TabHeaders.Content as StackPanel);
    if (headersContainer == null)
    {
      return null;
    }

    return headersContainer.Children.OfType<EffectTabHeader>().FirstOrDefault(h => h.Effect == effect);
  }


  /// <summary>
  /// Returns an empty list rather than null when the header panel is missing.
  /// </summary>
  public IReadOnlyList<EffectTabHeader> TabHeadersForEffects<T>() where T : IEffect
  {
    var headersContainer = (TabHeaders.Content as StackPanel);
    return headersContainer == null ?
      [] :
      [.. headersContainer.Children.OfType<EffectTabHeader>().Where(h => h.Effect is T)];
  }


  public TabItem TabItemForEffect(IEffect effect)
  {
    return TabHeaderForEffect(effect)?.TabItem;
  }


  /// <summary>
  /// The custom-effect index becomes a header position by adding the start offset; with offset 2,
  /// index 1 moves the header to position 3. Nothing happens if no header holds the effect.
  /// </summary>
  public void ReorderEffectTab(ICustomEffect effect, UInt32 newIndex)
  {
    TabHeaderForEffect(effect)?.Reorder(newIndex + CustomEffectStartIndex);
  }


  /// <summary>
  /// Only custom-effect headers with a current target produce an action. Both positions are
  /// converted back to custom indices, so with offset 2, a move from 4 to 2 records a reorder from
  /// 2 to 0 on the target clip.
  /// </summary>
  protected override void OnTabReordered(object sender, Tuple<int, int> oldNewIndex)
  {
    base.OnTabReordered(sender, oldNewIndex);

    // Tab was dragged within the same stack and changed positions.
    if (TargetClip != null)
    {
      if (sender is EffectTabHeader header && header.Effect is ICustomEffect customEffect)
      {
        (VisualRoot as ProjectWindow).Actions.Do(
          new Core.Actions.Correction(
            [TargetClip],
            new ReorderCustomEffect(
              customEffect,
              (uint)oldNewIndex.Item1 - CustomEffectStartIndex,
              (uint)oldNewIndex.Item2 - CustomEffectStartIndex)));
      }
    }
  }


  /// <summary>
  /// The paste menu appears only with a target clip and when the clipboard holds effects or custom
  /// effects; otherwise the request is left unhandled.
  /// </summary>
  protected override void OnTabBarContextRequested(object sender, ContextRequestedEventArgs e)
  {
    // Create popup context menu that should appear at mouse position.
    if (TargetClip != null
        && (App.Instance.Clipboard is Clipboard.CustomEffects || App.Instance.Clipboard is Clipboard.Effects))
    {
      var contextMenu = new ContextMenu();

      contextMenu.Items.Add(
        new MenuItem(){
          Header = "Paste " + App.Instance.Clipboard.Description,
          Icon = new MenuItemIcon(FontIconGlyph.Paste, true),
          Command = new PasteEffects(App.Instance, (VisualRoot as ProjectWindow).Actions),
          CommandParameter = new List<IImageClip>(){ TargetClip }.AsReadOnly(),
        });

      contextMenu.Open(this);

      e.Handled = true;
    }
  }


  /// <summary>
  /// Any non-empty file list shows the copy cursor; file type and count are checked only at drop.
  /// </summary>
  private void OnDragOver(object sender, DragEventArgs e)
  {
    var files = e.Data.GetFiles();
    bool isValid = files != null && files.Any();
    e.DragEffects = isValid ? DragDropEffects.Copy : DragDropEffects.None;
    e.Handled = true;
  }


  /// <summary>
  /// A drop is applied only for exactly one file whose extension matches case-insensitively, and
  /// only while a target clip is set; other drops return without marking the event handled.
  /// </summary>
  private void OnDragDrop(object sender, DragEventArgs e)
  {
    var projectWindow = VisualRoot as IProjectWindow;

    // Get files.
    var files = e.Data.GetFiles();
    if (files == null)
    {
      return;
    }

    var uris = new List<System.Uri>();
    foreach (var storageItem in files)
    {
      uris.Add(storageItem.Path);
    }

    // Add effect if there is a single .colori-effect file dragged in.
    if (uris.Count == 1
        && Path.GetExtension(uris[0].LocalPath).ToLower() == ".colori-effect"
        && TargetClip != null)
    {
      var uri = uris[0];
      var entry = new Entry(ref uri);
      var promptEffect = new Correction.PromptEffect(ref entry, App.Instance.License.Correction.EffectCache);
      // The event is marked handled only when the action list reports that the action was applied.
      e.Handled = projectWindow.Actions.Do(new Core.Actions.Correction(
        [(Panel as Color).Target],
        new AddEffects(
          promptEffect,
          "Add")));
    }
  }


  /// <summary>
  /// The scopes and add buttons are shown only while the panel has a target clip.
  /// </summary>
  private void OnTargetChanged(object sender, IImageClip clip)
  {
    ScopesButton.IsVisible = clip != null;
    AddButton.IsVisible = clip != null;
    TargetClip = clip;
  }


  private void OnMenuButtonClick(object sender, RoutedEventArgs e)
  {
    // Create popup context menu that should appear at mouse position.
    var contextMenu = new ContextMenu();

    var headersContainer = (TabHeaders.Content as StackPanel);
    // Lists every effect header in order, with the active one checked; choosing an item activates
    // its header.
    foreach (var tabHeader in headersContainer.Children.OfType<EffectTabHeader>())
    {
      contextMenu.Items.Add(
        new MenuItem(){
          Header = tabHeader.TabItem.Header,
          Command = new Lambda(() => 
          {
            tabHeader.Active = true;
          }),
          ToggleType = MenuItemToggleType.CheckBox,
          IsChecked = tabHeader.Active,
        });
    }

    contextMenu.Open(MenuButton);
  }

  /// <summary>
  /// Builds nested menus recursively for folders and leaf items for presets and favorites; any
  /// other entry type throws ArgumentException. The command parameter captures the panel's target
  /// when the menu is built.
  /// </summary>
  private MenuItem MenuItemForLibraryEntry(IEntry entry, IActions actions)
  {
    if (entry is Correction.Effects.Library.Folder folder)
    {
      var menuItem = new MenuItem()
      {
        Header = folder.Name,
        Icon = string.IsNullOrEmpty(folder.IconCode) ? null : new MenuItemIcon(folder.IconCode, true),
      };

      // Each folder entry is converted with the same rules, so nested folders become nested
      // submenus.
      foreach (var folderEntry in folder.Entries)
      {
        menuItem.Items.Add(MenuItemForLibraryEntry(folderEntry, actions));
      }

      return menuItem;
    }
    if (entry is Preset preset)
    {
      return new MenuItem()
      {
        Header = preset.Name,
        Command = new AddEffect(
          actions, 
          () => 
          {
            return new Correction.PresetPromptEffect(ref preset, App.Instance.License.Correction.EffectCache);
          }),
        CommandParameter = new List<IImageClip>(){ ((Panel as Color).Target) }.AsReadOnly(),
      };
    }
    if (entry is Favorite favorite)
    {
      return new MenuItem()
      {
        Header = favorite.Name,
        Command = new AddEffect(
          actions, 
          () => 
          {
            // A ref argument must be a variable of exactly the parameter's type, so the favorite
            // is first copied into an Entry local.
            Entry favoriteEntry = favorite;
            return new Correction.PromptEffect(ref favoriteEntry, App.Instance.License.Correction.EffectCache);
          }),
        CommandParameter = new List<IImageClip>(){ ((Panel as Color).Target) }.AsReadOnly(),
      };
    }
    throw new ArgumentException("Unsupported library entry.", nameof(entry));
  }

  /// <summary>
  /// Rebuilds the whole add menu on each click, so library and favorites changes appear the next
  /// time it opens.
  /// </summary>
  private void OnAddButtonClick(object sender, RoutedEventArgs e)
  {
    var projectWindow = VisualRoot as ProjectWindow;
    var actions = projectWindow.Actions;

    // Create popup context menu that should appear at mouse position.
    var contextMenu = new ContextMenu();

    // Each label is a disabled menu item with a shifted, dimmed small caption, used as a section
    // title.
    void AddUserInterfaceSeparator(string text)
    {
      contextMenu.Items.Add(
        new MenuItem()
        {
          Header = new TextBlock() 
          {
            Margin = new(-27, 0, 0, -5),
            Text = text,
            FontSize = 10.0,
            Opacity = 0.5,
          },
          IsHitTestVisible = false
        });
    }

    AddUserInterfaceSeparator("Create");

    contextMenu.Items.Add(
      new MenuItem()
      {
        Icon = new MenuItemIcon(FontIconGlyph.Wand, false),
        Header = "New Prompt",
        Command = new AddEffect(actions, () => 
        {
            return new Correction.PromptEffect("New Prompt");
        }),
        CommandParameter = new List<IImageClip>(){ ((Panel as Color).Target) }.AsReadOnly(),
      });

    contextMenu.Items.Add(
      new MenuItem()
      {
        Icon = new MenuItemIcon(FontIconGlyph.Drop, false),
        Header = "Import .colori-effect",
        Command = new ImportEffect(projectWindow, App.Instance.License.Correction.EffectCache, actions, "colori-effect"),
        CommandParameter = new List<IImageClip>(){ ((Panel as Color).Target) }.AsReadOnly(),
      });

    // Effect library entries.
    IEffectLibrary library = App.Instance.License.Correction?.EffectLibrary;
    // The library section, with its separator and label, is left out when no library is available
    // or it has no entries.
    if (library != null && library.Entries.Any())
    {
      contextMenu.Items.Add(new Separator());

      AddUserInterfaceSeparator("Library");

      foreach (var entry in library.Entries)
      {
        contextMenu.Items.Add(MenuItemForLibraryEntry(entry, actions));
      }
    }

    contextMenu.Items.Add(new Separator());

    AddUserInterfaceSeparator("Community");

    contextMenu.Items.Add(
      new MenuItem()
      {
        Icon = new MenuItemIcon(FontIconGlyph.Community, true),
        Header = "Community Library...",
        Command = new AsyncLambda(async () => 
        {
          // A signed-in user gets the community page address. A NotSignedIn error shows the
          // sign-in popup and logs the user out. Any other error, a missing address or a failed
          // launch shows an error popup. Without a user, the login popup appears instead.
          var session = App.Instance.Session;
          var user = session.User as User;
          if (user != null)
          {
            var result = await user.GetCommunityLibraryPage();
            if (result.Error == Core.Error.NotSignedIn)
            {
              projectWindow.ShowNotSignedInPopup();
              await user.Logout(App.Instance, App.Instance.Authenticator);
            }
            else
            {
              bool wasOpenSuccessful = !result.Error.IsError() && result.Value != null && await projectWindow.Launcher.LaunchUriAsync(result.Value);
              if (!wasOpenSuccessful)
              {
                projectWindow.ShowPopup(
                  "Unable to open the community library. Please try again later.",
                  "Error");
              }
            }
          }
          else
          {
            projectWindow.ShowLoginPopup("Sign in to access the community library.\nSign up today, it's free!", "Cancel");
          }
        }),
      });


    contextMenu.Items.Add(new Separator());
    AddUserInterfaceSeparator("Favorites");

    var favorites = App.Instance.License.Correction?.EffectFavorites;
    if (favorites != null && favorites.Entries.Any())
    {
      // Favorites are ordered newest first by timestamp.
      var sortedFavorites = favorites.Entries.Values.OrderByDescending(gl => gl.Timestamp).ToList();
      // Up to four favorites are listed directly. With five or more, the newest three are listed
      // and the rest go under "More"; six favorites give three inline and three in the submenu.
      if (sortedFavorites.Count <= 4)
      {
        sortedFavorites.ForEach((favorite) => 
        {
          contextMenu.Items.Add(MenuItemForLibraryEntry(favorite, actions));
        });
      }
      else
      {
        foreach (var favorite in sortedFavorites.Take(3))
        {
          contextMenu.Items.Add(MenuItemForLibraryEntry(favorite, actions));
        }

        var menu = new MenuItem(){
          Header = "More",
        };

        foreach (var favorite in sortedFavorites.Skip(3))
        {
          menu.Items.Add(MenuItemForLibraryEntry(favorite, actions));
        }

        contextMenu.Items.Add(menu);
      }
      contextMenu.Items.Add(new Separator());
    }

    // With no favorites, this item reads "Nothing here yet..." and is disabled. Otherwise it opens
    // the favorites location in the file navigator.
    contextMenu.Items.Add(new MenuItem()
    {
      Header = (favorites != null && favorites.Entries.Any()) ? "Edit Favorites..." : "Nothing here yet...",
      IsEnabled = (favorites != null && favorites.Entries.Any()),
      Command = new Lambda(() => 
      {
        if (favorites != null)
        {
          App.ShowInFileNavigator(favorites.Path.LocalPath);
        }
      }),
    });

    // The menu is anchored to the add button rather than the pointer.
    contextMenu.Open(AddButton);
  }

}
}
