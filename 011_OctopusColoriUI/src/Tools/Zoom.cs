/*
 * A tool panel whose drop-down shows the current zoom label and offers a menu of zoom modes and
 * fixed percentage levels. Choosing an item runs the project window's zoom-mode or zoom-level
 * command with that mode or level as the parameter. The label is refreshed when the monitor's zoom
 * state reports a mode or percent change.
 */
using Octopus.Colori.Core;
using Octopus.Colori.UI.OpenGL;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using System;
using System.Linq;

namespace Octopus.Colori.UI.Tools;

/// <summary>
/// Tool window to change the zoom level and mode.
/// </summary>
public class Zoom : Tool
{
    private DropDown DropDown { get; }
    private ProjectWindow ProjectWindow { get; }
    /// <summary>
    /// Read through the project window on every access rather than stored here.
    /// </summary>
    private Monitor Monitor { get => ProjectWindow.openglMonitor; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Zoom"/> class.
    /// </summary>
    public Zoom(ProjectWindow projectWindow) : base("Zoom")
    {
        ProjectWindow = projectWindow;
        DropDown = new DropDown(Options);
        Child = DropDown;

        Monitor.ZoomState.Changed += OnZoomStateChanged;
        UpdateValueString();
    }

    /// <summary>
    /// Passed to DropDown as a factory. The radio check marks reflect the zoom state at the moment
    /// the menu is built.
    /// </summary>
    private ContextMenu Options(DropDown dropDown)
    {
        var options = new ContextMenu();

        void AddItem(ZoomMode[] modes)
        {
            foreach (var mode in modes)
                options.Items.Add(
                    new MenuItem()
                    {
                        Header = mode.Label(false),
                        ToggleType = MenuItemToggleType.Radio,
                        IsChecked = Monitor.ZoomState.Mode == mode,
                        Command = ProjectWindow.ChangeZoomModeCommand,
                        CommandParameter = mode
                    });
        }

        AddItem([ZoomMode.FitWindow, ZoomMode.FitSpace]);
        options.Items.Add(new Separator());

        foreach (var level in ZoomRange.Levels)
        {
            // Levels are whole percentages while the zoom state holds a fraction, so 150 becomes
            // 1.5f. A level shows as checked only in Free mode and only on an exact float match.
            var menuItem =
                new MenuItem()
                {
                    Header = $"{level}%",
                    ToggleType = MenuItemToggleType.Radio,
                    IsChecked = Monitor.ZoomState.Percent == (level / 100.0f) && Monitor.ZoomState.Mode == ZoomMode.Free,
                    Command = ProjectWindow.ChangeZoomLevelCommand,
                    CommandParameter = level / 100.0f
                };

            options.Items.Add(menuItem);
        }

        return options;
    }

    private void UpdateValueString()
    {
        DropDown.Value.Text = Monitor.ZoomState.Label(true);
    }

    private void OnZoomStateChanged(object? sender, ZoomStateChange[] changes)
    {
        // Changes of any other kind leave the label untouched.
        if (changes.Contains(ZoomStateChange.Mode) || changes.Contains(ZoomStateChange.Percent))
        {
            UpdateValueString();
        }
    }
}
