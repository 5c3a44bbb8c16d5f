/*
 * Holds the main window's public surface (commands, actions, render and audio contexts, publisher,
 * project and layout events) and the private state for pointer tracking, menus, the color picker
 * and unsaved changes. RenderContext and Monitor both read from the same openglMonitor, so they
 * share one lifetime. The current project is kept in one field whose setter raises the close and
 * open notifications, and Fullscreen is read from and driven through the window state.
 */
using System;
using System.Threading;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.FreeDesktop;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DialogHostAvalonia;
using OpenTK.Mathematics;
using Octopus.Colori.Audio;
using Octopus.Colori.Audio.SoundFlow;
using Octopus.Colori.Authentication;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.GPU.Render;
using Octopus.Colori.Server.Api;
using Octopus.Colori.UI.OpenGL;
using Octopus.Colori.UI.Panels;
using Octopus.Colori.UI.Panels.Effects;
using Octopus.Colori.UI.Panels.Export;
using Octopus.Colori.UI.Popups;
using Octopus.Colori.UI.Windows;
using RenderOptions = Avalonia.Media.RenderOptions;
using IContext = Octopus.Colori.GPU.Render.IContext;

#pragma warning disable CS0067

namespace Octopus.Colori.UI;

/// <summary>
/// The main window of the application
/// </summary>
public partial class ProjectWindow : Window, IProjectWindow
{
    #region Properties

    /// <inheritdoc />
    public ICommand ChangeZoomModeCommand { get; }

    /// <inheritdoc />
    public ICommand ChangeZoomLevelCommand { get; }

    /// <inheritdoc />
    public IActions Actions { get; }

    /// <inheritdoc />
    public IContext RenderContext => openglMonitor.Context;

    /// <inheritdoc />
    public event EventHandler<IContext>? RenderContextCreated;

    /// <inheritdoc />
    public event EventHandler<IContext>? RenderContextDestroyed;

    /// <inheritdoc />
    public Audio.IContext AudioContext { get; private set; }

    /// <inheritdoc />
    public Core.Playback.IMonitor Monitor => openglMonitor;

    /// <inheritdoc />
    public IGlassCapture GlassCapture => glassCapture;

    /// <inheritdoc />
    public Core.Publish.IPublisher Publisher { get; }

    /// <inheritdoc />
    public event IProjectWindow.ProjectEventHandler? ProjectOpened;

    /// <inheritdoc />
    public event IProjectWindow.ProjectEventHandler? ProjectClosed;

    /// <inheritdoc />
    public event IProjectWindow.ProjectEventHandler? ProjectChanged;

    /// <inheritdoc />
    public event IProjectWindow.ProjectEventHandler? ProjectSaved;

    /// <inheritdoc />
    public event EventHandler<Rect>? InterfaceBoundsChanged;

    #endregion

    #region Fields

    /// <summary>
    /// Written only through the Project setter, so that each switch of project raises the close and
    /// open notifications.
    /// </summary>
    private Core.Project.File? project;

    #endregion

    #region State

    public Core.Project.File? Project
    {
        get => project;
        private set
        {
            // Assigning the same reference is a no-op, so no events fire.
            if (project != value)
            {
                var closed = project;

                // The new value is stored before OnProjectClosed runs, so close handlers already
                // see Project pointing at the new file or null. Switching from A to B calls
                // OnProjectClosed(A) and then OnProjectOpened(B), while setting null calls only
                // OnProjectClosed.
                project = value;

                if (closed is not null)
                    OnProjectClosed(closed);

                if (project is not null)
                    OnProjectOpened(project);
            }
        }
    }

    /// <inheritdoc />
    public bool Fullscreen
    {
        // Only the FullScreen state counts, so a maximized window reads as false.
        get => WindowState is WindowState.FullScreen;
        set
        {
            if (value == Fullscreen)
                return;

            // The WindowState observer raises FullscreenChanged once the state has changed. The
            // native call flips the state rather than setting it, which is why the equality check
            // above is needed to keep the two in step.
            NativeWindow.ToggleFullScreen(this);
        }
    }

    public event EventHandler<bool>? FullscreenChanged;

    /// <summary>
    /// The title bar height is subtracted only while the bar is visible. For example, an 800x600
    /// client area with a 32-pixel bar gives 800x568.
    /// </summary>
    public Size ClientSizeWithoutTitleBar =>
        TitleBar.IsVisible
            ? ClientSize - new Size(0, TitleBar.Bounds.Height)
            : ClientSize;

    public Busy? BusyPopup { get; private set; }

    public CancellationTokenSource? CancelLogin { get; private set; }

    private DispatcherTimer? PointerPoll { get; set; }

    private bool PointerOverFrame { get; set; }

    private DateTime LastPointerEvent { get; set; }

    /// <summary>
    /// True only when all three are hidden, so any one visible toolbar or panel group makes this
    /// false.
    /// </summary>
    private bool InterfaceHidden =>
        PanelGroup.Hidden && LeftMonitorToolbar.Hidden && RightMonitorToolbar.Hidden;

    private int ContextMenuCount { get; set; }

    private int FlyoutCount { get; set; }

    private bool ColorPickerArmed { get; set; }

    private Windows.ColorPickerSource? ColorPickerTarget { get; set; }

    private Action<Color4?>? OnColorPicked { get; set; }

    private Action? OnColorPickerDisarmed { get; set; }

    private bool DiscardChanges { get; set; }

    #endregion
}
