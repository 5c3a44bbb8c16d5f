/*
 * Builds the project window's control tree in code. A dialog host wraps a dock panel, which holds
 * a title bar with the File, Edit, View and Help menus and a main grid. That grid layers the
 * OpenGL monitor, capture overlay, toolbars, panel group and drop hint. Menu items and buttons
 * bind Command to command properties named by string on the data context. Named controls are kept
 * in fields and registered in a name scope, which is attached and completed after all controls
 * exist.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

using DialogHostAvalonia;

using Octopus.Colori.UI.Windows;

using DockSide = Avalonia.Controls.Dock;

namespace Octopus.Colori.UI;

public partial class ProjectWindow : Window, IProjectWindow
{
    /// <summary>
    /// Becomes the window's Content and hosts the dock panel, with click-away closing turned off.
    /// </summary>
    internal DialogHost PopupHost;
    internal DockPanel Dock;
    internal Grid TitleBar;
    internal TextBlock TitleBarText;
    internal Menu GenericMenu;
    internal MenuItem OpenRecent;
    internal MenuItem ImportRecent;
    internal Separator FileMenuCheckForUpdatesSeparator;
    internal MenuItem FileMenuCheckForUpdates;
    internal Separator FileMenuExitSeparator;
    internal MenuItem FileMenuExit;
    internal MenuItem Undo;
    internal MenuItem Redo;
    internal MenuItem Remove;
    internal MenuItem SelectAll;
    internal MenuItem ResetLayout;
    internal MenuItem ToggleFullscreen;
    internal MenuItem ThemeLight;
    internal MenuItem ThemeDark;
    internal MenuItem ThemeAuto;
    internal Separator HelpMenuAboutSeparator;
    internal MenuItem HelpMenuAbout;
    internal Grid mainGrid;
    internal OpenGL.Monitor openglMonitor;
    /// <summary>
    /// Added after the monitor in the same grid cell, so it draws above it.
    /// </summary>
    internal GlassCapture glassCapture;
    internal MonitorToolbar LeftMonitorToolbar;
    internal MonitorToolbar RightMonitorToolbar;
    internal Panels.PanelGroup PanelGroup;
    internal Panels.Media MediaPanel;
    internal IconButton RemoveMediaButton;
    internal IconButton AddMediaButton;
    internal TextBlock MediaPanelTreeInfo;
    internal Panels.PanelContents Contents;
    internal Panels.MediaTree MediaPanelTree;
    internal Panels.Color ColorPanel;
    internal Panels.PanelContents ColorPanelContents;
    internal Panels.Effects.EffectsContainer ColorEffects;
    internal Panels.Publish PublishPanel;
    internal IconButton PublishButton;
    internal IconButton AbortPublishButton;
    internal Panels.PanelContents PublishPanelContents;
    internal Panels.Export.ConfigurationContainer PublishConfigurationContainer;
    internal Panels.PublishTree PublishPanelTree;
    /// <summary>
    /// Added last to the main grid, so it draws centered above the monitor, toolbars and panels.
    /// </summary>
    internal Border dropLabel;

    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        MenuItem CommandItem(string header, string commandPath, string? gesture = null, object? parameter = null)
        {
            var item = new MenuItem { Header = header };
            if (gesture != null)
                item.InputGesture = KeyGesture.Parse(gesture);
            item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
            if (parameter != null)
                item.CommandParameter = parameter;
            return item;
        }

        MenuItem ThemeItem(string header, string name, string parameter)
        {
            var item = Named(CommandItem(header, "ChangeThemeCommand", parameter: parameter), name);
            item.StaysOpenOnClick = true;
            item.ToggleType = MenuItemToggleType.Radio;
            item.IsChecked = false;
            return item;
        }

        void AddAlternatingRowStyles(StyledElement tree)
        {
            tree.Styles.Add(new Style(x => x.OfType<TreeDataGrid>().Descendant().OfType<TreeDataGridRow>().NthChild(2, 0))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x10C0C0C0)) }
            });
            tree.Styles.Add(new Style(x => x.OfType<TreeDataGrid>().Descendant().OfType<TreeDataGridRow>().NthChild(2, 1))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x10404040)) }
            });
        }

        DragDrop.SetAllowDrop(this, true);
        Title = "OCTOPUS Colori";

        NativeMenu.SetMenu(this, new());

        // Popup host and root dock
        PopupHost = Named(new DialogHost { CloseOnClickAway = false }, "PopupHost");
        DialogHostStyle.SetCornerRadius(PopupHost, new CornerRadius(12));
        Content = PopupHost;

        Dock = Named(new DockPanel(), "Dock");
        PopupHost.Content = Dock;

        // Title bar
        TitleBar = Named(new Grid(), "TitleBar");
        DockPanel.SetDock(TitleBar, DockSide.Top);
        Dock.Children.Add(TitleBar);

        TitleBarText = Named(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13
        }, "TitleBarText");
        TitleBar.Children.Add(TitleBarText);

        GenericMenu = Named(new Menu
        {
            FontSize = 13,
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(4, 0, 0, 0)
        }, "GenericMenu");
        TitleBar.Children.Add(GenericMenu);

        // File menu
        OpenRecent = Named(new MenuItem { Header = "Open Recent" }, "OpenRecent");
        OpenRecent.Items.Add(new Separator());
        OpenRecent.Items.Add(CommandItem("Clear Recent List", "ClearRecentProjectsCommand"));

        ImportRecent = Named(new MenuItem { Header = "Import Recent" }, "ImportRecent");
        ImportRecent.Items.Add(new Separator());
        ImportRecent.Items.Add(CommandItem("Clear Recent List", "ClearRecentImportsCommand"));

        FileMenuCheckForUpdatesSeparator = Named(new Separator(), "FileMenuCheckForUpdatesSeparator");
        FileMenuCheckForUpdates = Named(CommandItem("Check for Updates…", "CheckForUpdatesCommand"), "FileMenuCheckForUpdates");
        FileMenuExitSeparator = Named(new Separator(), "FileMenuExitSeparator");
        FileMenuExit = Named(CommandItem("_Exit", "ExitCommand"), "FileMenuExit");

        var fileMenu = new MenuItem { Header = "_File" };
        fileMenu.Items.Add(CommandItem("_New Project…", "NewProjectCommand", "Control+N"));
        fileMenu.Items.Add(CommandItem("_Open Project…", "OpenCommand", "Control+O"));
        fileMenu.Items.Add(OpenRecent);
        fileMenu.Items.Add(new Separator());
        fileMenu.Items.Add(CommandItem("_Save", "SaveCommand", "Control+S"));
        fileMenu.Items.Add(CommandItem("_Save As…", "SaveAsCommand", "Control+Shift+S"));
        fileMenu.Items.Add(new Separator());
        fileMenu.Items.Add(CommandItem("_Import…", "ImportCommand", "Control+I"));
        fileMenu.Items.Add(ImportRecent);
        fileMenu.Items.Add(FileMenuCheckForUpdatesSeparator);
        fileMenu.Items.Add(FileMenuCheckForUpdates);
        fileMenu.Items.Add(FileMenuExitSeparator);
        fileMenu.Items.Add(FileMenuExit);
        GenericMenu.Items.Add(fileMenu);

        // Edit menu
        Undo = Named(CommandItem("Undo", "UndoCommand", "Control+Z"), "Undo");
        Undo.IsEnabled = false;
        Redo = Named(CommandItem("Redo", "RedoCommand", "Control+Shift+Z"), "Redo");
        Redo.IsEnabled = false;
        Remove = Named(CommandItem("Remove", "RemoveCommand", "Delete"), "Remove");
        SelectAll = Named(CommandItem("Select All", "SelectAllCommand", "Control+A"), "SelectAll");

        var editMenu = new MenuItem { Header = "_Edit" };
        editMenu.Items.Add(Undo);
        editMenu.Items.Add(Redo);
        editMenu.Items.Add(new Separator());
        editMenu.Items.Add(Remove);
        editMenu.Items.Add(new Separator());
        editMenu.Items.Add(SelectAll);
        GenericMenu.Items.Add(editMenu);

        // View menu
        ResetLayout = Named(CommandItem("Reset Layout", "ResetLayoutCommand"), "ResetLayout");
        ToggleFullscreen = Named(CommandItem("Full screen", "ToggleFullscreenCommand", "F11"), "ToggleFullscreen");

        ThemeLight = ThemeItem("Light", "ThemeLight", "light");
        ThemeDark = ThemeItem("Dark", "ThemeDark", "dark");
        ThemeAuto = ThemeItem("Automatic", "ThemeAuto", "auto");

        var themeMenu = new MenuItem { Header = "Theme" };
        themeMenu.Items.Add(ThemeLight);
        themeMenu.Items.Add(ThemeDark);
        themeMenu.Items.Add(new Separator());
        themeMenu.Items.Add(ThemeAuto);

        var viewMenu = new MenuItem { Header = "_View" };
        viewMenu.Items.Add(ResetLayout);
        viewMenu.Items.Add(new Separator());
        viewMenu.Items.Add(ToggleFullscreen);
        viewMenu.Items.Add(new Separator());
        viewMenu.Items.Add(themeMenu);
        GenericMenu.Items.Add(viewMenu);

        // Help menu
        var socialMenu = new MenuItem { Header = "Join Us on Social Media" };
        socialMenu.Items.Add(CommandItem("Instagram", "LaunchBrowserCommand", parameter: "https://www.instagram.com/examplestudio"));
        socialMenu.Items.Add(CommandItem("YouTube", "LaunchBrowserCommand", parameter: "https://www.youtube.com/channel/EXAMPLE_CHANNEL_ID"));

        var troubleshootingMenu = new MenuItem { Header = "Troubleshooting" };
        troubleshootingMenu.Items.Add(CommandItem("OpenGL Information", "HelpCommand", parameter: "opengl"));
        troubleshootingMenu.Items.Add(CommandItem("OpenCL Information", "HelpCommand", parameter: "opencl"));
        troubleshootingMenu.Items.Add(CommandItem("View Logs", "HelpCommand", parameter: "logs"));
        troubleshootingMenu.Items.Add(new Separator());
        troubleshootingMenu.Items.Add(CommandItem("Report a Problem...", "LaunchBrowserCommand", parameter: "https://github.com/examplestudio/colori-support/issues"));

        HelpMenuAboutSeparator = Named(new Separator(), "HelpMenuAboutSeparator");
        HelpMenuAbout = Named(CommandItem("About Colori", "HelpCommand", parameter: "about"), "HelpMenuAbout");

        var helpMenu = new MenuItem { Header = "_Help" };
        helpMenu.Items.Add(CommandItem("Colori User Guide...", "LaunchBrowserCommand", parameter: "https://www.studio.example/wiki/index.php/Colori_User_Guide"));
        helpMenu.Items.Add(socialMenu);
        helpMenu.Items.Add(new Separator());
        helpMenu.Items.Add(troubleshootingMenu);
        helpMenu.Items.Add(CommandItem("Release Notes", "HelpCommand", parameter: "releasenotes"));
        helpMenu.Items.Add(CommandItem("Provide Feedback...", "LaunchBrowserCommand", parameter: "https://github.com/examplestudio/colori-support/issues"));
        helpMenu.Items.Add(HelpMenuAboutSeparator);
        helpMenu.Items.Add(HelpMenuAbout);
        GenericMenu.Items.Add(helpMenu);

        // Main area
        mainGrid = Named(new Grid(), "mainGrid");
        Dock.Children.Add(mainGrid);

        openglMonitor = Named(new OpenGL.Monitor
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        }, "openglMonitor");
        mainGrid.Children.Add(openglMonitor);

        glassCapture = Named(new GlassCapture
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        }, "glassCapture");
        mainGrid.Children.Add(glassCapture);

        LeftMonitorToolbar = Named(new MonitorToolbar { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top }, "LeftMonitorToolbar");
        mainGrid.Children.Add(LeftMonitorToolbar);

        RightMonitorToolbar = Named(new MonitorToolbar { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top }, "RightMonitorToolbar");
        mainGrid.Children.Add(RightMonitorToolbar);

        PanelGroup = Named(new Panels.PanelGroup(), "PanelGroup");
        mainGrid.Children.Add(PanelGroup);

        // Media panel
        MediaPanel = Named(new Panels.Media(), "MediaPanel");
        Grid.SetRow(MediaPanel, 0);
        PanelGroup.Children.Add(MediaPanel);

        var mediaDock = new DockPanel { LastChildFill = true };
        MediaPanel.Child = mediaDock;

        var mediaHeader = new Panels.MediaPanelHeader();
        DockPanel.SetDock(mediaHeader, DockSide.Top);
        mediaDock.Children.Add(mediaHeader);

        var mediaFooter = new Panels.PanelFooter();
        DockPanel.SetDock(mediaFooter, DockSide.Bottom);
        mediaDock.Children.Add(mediaFooter);

        var mediaSearch = new Panels.MediaSearch();
        DockPanel.SetDock(mediaSearch, DockSide.Left);
        mediaFooter.Children.Add(mediaSearch);

        RemoveMediaButton = Named(new IconButton
        {
            Icon = FontIconGlyph.Delete,
            IconSize = 20,
            Filled = false
        }, "RemoveMediaButton");
        ToolTip.SetTip(RemoveMediaButton, "Remove");
        RemoveMediaButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        DockPanel.SetDock(RemoveMediaButton, DockSide.Right);
        mediaFooter.Children.Add(RemoveMediaButton);

        AddMediaButton = Named(new IconButton
        {
            Icon = FontIconGlyph.Add,
            IconSize = 20
        }, "AddMediaButton");
        ToolTip.SetTip(AddMediaButton, "Import");
        AddMediaButton.Bind(Button.CommandProperty, new Binding("ImportCommand"));
        DockPanel.SetDock(AddMediaButton, DockSide.Right);
        mediaFooter.Children.Add(AddMediaButton);

        MediaPanelTreeInfo = Named(new TextBlock
        {
            Opacity = 0.5,
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 20, 2.5)
        }, "MediaPanelTreeInfo");
        DockPanel.SetDock(MediaPanelTreeInfo, DockSide.Right);
        mediaFooter.Children.Add(MediaPanelTreeInfo);

        Contents = Named(new Panels.PanelContents(), "Contents");
        mediaDock.Children.Add(Contents);

        MediaPanelTree = Named(new Panels.MediaTree
        {
            FontSize = 11,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF)
        }, "MediaPanelTree");
        AddAlternatingRowStyles(MediaPanelTree);
        Contents.Child = MediaPanelTree;

        // Color panel
        ColorPanel = Named(new Panels.Color(), "ColorPanel");
        Grid.SetRow(ColorPanel, 0);
        PanelGroup.Children.Add(ColorPanel);

        var colorDock = new DockPanel { LastChildFill = true };
        ColorPanel.Child = colorDock;

        var colorHeader = new Panels.ColorPanelHeader();
        DockPanel.SetDock(colorHeader, DockSide.Top);
        colorDock.Children.Add(colorHeader);

        ColorPanelContents = Named(new Panels.PanelContents(), "ColorPanelContents");
        DockPanel.SetDock(ColorPanelContents, DockSide.Bottom);
        colorDock.Children.Add(ColorPanelContents);

        var colorGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        ColorPanelContents.Child = colorGrid;

        var effectsBorder = new Border { CornerRadius = new CornerRadius(8) };
        Grid.SetColumn(effectsBorder, 0);
        colorGrid.Children.Add(effectsBorder);

        ColorEffects = Named(new Panels.Effects.EffectsContainer(), "ColorEffects");
        effectsBorder.Child = ColorEffects;

        // Publish panel
        PublishPanel = Named(new Panels.Publish(), "PublishPanel");
        Grid.SetRow(PublishPanel, 0);
        PanelGroup.Children.Add(PublishPanel);

        var publishDock = new DockPanel { LastChildFill = true };
        PublishPanel.Child = publishDock;

        var publishHeader = new Panels.PublishPanelHeader();
        DockPanel.SetDock(publishHeader, DockSide.Top);
        publishDock.Children.Add(publishHeader);

        PublishButton = Named(new IconButton
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            IconSize = 35,
            Icon = FontIconGlyph.Send,
            Margin = new Thickness(0, -5.5, -5.5, -4),
            Padding = new Thickness(10, 0, 0, 0)
        }, "PublishButton");
        PublishButton.Bind(Button.CommandProperty, new Binding("PublishCommand"));
        ToolTip.SetTip(PublishButton, "Publish");
        DockPanel.SetDock(PublishButton, DockSide.Right);
        publishHeader.Children.Add(PublishButton);

        AbortPublishButton = Named(new IconButton
        {
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right,
            IconSize = 35,
            Icon = FontIconGlyph.Stop,
            Margin = new Thickness(0, -5.5, -5.5, -4),
            Padding = new Thickness(10, 0, 0, 0)
        }, "AbortPublishButton");
        AbortPublishButton.Bind(Button.CommandProperty, new Binding("AbortPublishCommand"));
        ToolTip.SetTip(AbortPublishButton, "Cancel");
        DockPanel.SetDock(AbortPublishButton, DockSide.Right);
        publishHeader.Children.Add(AbortPublishButton);

        PublishPanelContents = Named(new Panels.PanelContents(), "PublishPanelContents");
        publishDock.Children.Add(PublishPanelContents);

        var publishContentsDock = new DockPanel { LastChildFill = true };
        PublishPanelContents.Child = publishContentsDock;

        PublishConfigurationContainer = Named(new Panels.Export.ConfigurationContainer(), "PublishConfigurationContainer");
        DockPanel.SetDock(PublishConfigurationContainer, DockSide.Right);
        publishContentsDock.Children.Add(PublishConfigurationContainer);

        PublishPanelTree = Named(new Panels.PublishTree
        {
            FontSize = 10,
            CornerRadius = new CornerRadius(6, 6, 6, 8)
        }, "PublishPanelTree");
        AddAlternatingRowStyles(PublishPanelTree);
        publishContentsDock.Children.Add(PublishPanelTree);

        // Drop hint
        dropLabel = Named(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }, "dropLabel");
        mainGrid.Children.Add(dropLabel);

        var dropGrid = new Grid { RowDefinitions = new RowDefinitions("*,*") };
        dropLabel.Child = dropGrid;

        var dropIcon = new FontIcon
        {
            HorizontalContentAlignment = HorizontalAlignment.Center,
            FontSize = 40,
            Glyph = "Drop",
            Foreground = new ImmutableSolidColorBrush(0x80808080)
        };
        Grid.SetRow(dropIcon, 0);
        dropGrid.Children.Add(dropIcon);

        var dropText = new Label
        {
            HorizontalContentAlignment = HorizontalAlignment.Center,
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0x80808080),
            Content = "Drop media here"
        };
        Grid.SetRow(dropText, 1);
        dropGrid.Children.Add(dropText);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
