/*
 * Builds and runs the main project window: the constructor creates the undo history, the publisher
 * and the command objects that the markup binds to, then wires monitor, drag-and-drop, theme,
 * title bar, menu and window-state handling, which differs on macOS and Windows. The popup helpers
 * wrap the dialog types and switch PopupHost.CloseOnClickAway on only while the dialogs that ask
 * for it are shown. Color picking takes two steps: ArmColorPicker stores the target and callbacks
 * and hides the interface, then the next pointer press reads a pixel through PickColor and
 * DisarmColorPicker restores the interface. Closing is refused while a popup is open or changes
 * are unsaved, and goes through again once the user saves or discards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using AvaloniaDialogs.Views;
using DialogHostAvalonia;
using OpenTK.Mathematics;
using Octopus.Colori.Authentication;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Core.Publish;
using Octopus.Colori.GPU.Render;
using Octopus.Colori.UI;
using Octopus.Colori.UI.Commands;
using Octopus.Colori.UI.Panels;
using Octopus.Colori.UI.Popups;
using Octopus.Colori.UI.Session;
using Octopus.Colori.UI.Tools;
using Octopus.Colori.UI.Windows;

namespace Octopus.Colori.UI;

public partial class ProjectWindow : Window, IProjectWindow
{

    public ProjectWindow()
    {
        InitializeComponent();
        NativeWindow.SetColorGammaSpace(this, Correction.ColorSpace.Rec709, Correction.GammaSpace.Rec709);

        // Actions and Publisher are created before the commands because several commands take them
        // as constructor arguments.
        Actions = new Core.Actions.Actions();
        Publisher = new Publisher();

        ChangeThemeCommand = new ChangeTheme(this);

        UndoCommand = new Undo(FocusManager, Actions);
        RedoCommand = new Redo(FocusManager, Actions);
        RemoveCommand = new Commands.Remove(MediaPanel, this, Actions);
        SelectAllCommand = new SelectAll(this);
        NewProjectCommand = new NewProject(this);
        OpenCommand = new Open(this);
        SaveCommand = new Save(this, App.Instance.License);
        SaveAsCommand = new SaveAs(this, App.Instance.License);
        ImportCommand = new Commands.Import(App.Instance.License, this);
        ExitCommand = new Exit();
        ToggleFullscreenCommand = new ToggleFullscreen(this);
        ResetLayoutCommand = new ResetLayout(this);
        // The zoom commands act on the monitor control directly rather than on the window.
        ChangeZoomModeCommand = new ChangeZoomMode(this.openglMonitor);
        ChangeZoomLevelCommand = new ChangeZoomLevel(this.openglMonitor);
        ClearRecentProjectsCommand = new ClearRecentList(App.Instance.Session.RecentProjects);
        ClearRecentImportsCommand = new ClearRecentList(App.Instance.Session.RecentImports);
        PublishCommand = new Commands.Publish(this, PublishPanelTree, App.Instance.License, Publisher, App.Instance.Session.PublishConfiguration);
        AbortPublishCommand = new AbortPublish(Publisher);
        LaunchBrowserCommand = new LaunchBrowser(this);
        HelpCommand = new Help(this);
        CheckForUpdatesCommand = new CheckForUpdates(this);

        // Making the window its own DataContext lets the markup bind to the command properties set
        // above.
        DataContext = this;

        openglMonitor.RenderContextCreated += OnRenderContextCreated;
        openglMonitor.RenderContextDestroyed += OnRenderContextDestroyed;
        openglMonitor.SourceChanged += OnMonitorSourceChanged;
        // Each image update on the monitor triggers a capture; glassCapture is disposed in
        // OnClosed.
        openglMonitor.ImageUpdated += (s, e) => glassCapture.Capture();

        // Registering for both tunnel and bubble phases lets the window see drag events on their
        // way down to a child as well as on their way back up.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDragDrop, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);

        // Any session theme value other than these three leaves every theme menu item unchecked.
        switch (App.Instance.Session.Theme)
        {
            case UI.Theme.Preset.Dark:
                ThemeDark.IsChecked = true;
                break;
            case UI.Theme.Preset.Light:
                ThemeLight.IsChecked = true;
                break;
            case UI.Theme.Preset.Auto:
                ThemeAuto.IsChecked = true;
                break;
        }

        if (OperatingSystem.IsMacOS())
        {
            HelpMenuAbout.IsVisible = false;
            HelpMenuAboutSeparator.IsVisible = false;

            FileMenuExit.IsVisible = false;
            FileMenuExitSeparator.IsVisible = false;

            FileMenuCheckForUpdates.IsVisible = false;
            FileMenuCheckForUpdatesSeparator.IsVisible = false;

            ToggleFullscreen.Header = "Enter Full Screen";
            ToggleFullscreen.InputGesture = new KeyGesture(Key.F, KeyModifiers.Control);

            NativeWindow.DisableAutomaticFullScreenMenuItem();

            // On macOS the in-window menu is converted into the native menu bar and then hidden,
            // so the menu appears only once.
            GenericMenu.ToNativeMenu(NativeMenu.GetMenu(this));
            GenericMenu.IsVisible = false;

            // While a dialog is open, the native menu is removed and its export turned off, so
            // menu commands cannot run behind the dialog.
            PopupHost.DialogOpened += (s, e) =>
            {
                NativeMenu.SetMenu(this, null);
                NativeMenu.SetIsNativeMenuExported(this, false);
            };

            PopupHost.DialogClosing += (s, e) =>
            {
                // The menu is rebuilt from GenericMenu only when none is set, so several closing
                // events in a row do not rebuild it more than once.
                if (NativeMenu.GetMenu(this) == null)
                {
                    NativeMenu.SetMenu(this, GenericMenu.ToNativeMenu(new NativeMenu()));
                    NativeMenu.SetIsNativeMenuExported(this, true);
                }
            };
        }

        TitleBar.PointerPressed += OnTitleBarPointerPressed;

        SetTitleBarColor(App.Instance.Theme.Background);
        // The title bar color follows every later theme change, not just the theme at startup.
        App.Instance.ThemeChanged += (_, _) => SetTitleBarColor(App.Instance.Theme.Background);

        // Extending the client area into the decorations lets the window draw its own TitleBar
        // control.
        ExtendClientAreaToDecorationsHint = true;

        this.GetObservable(TitleProperty).Subscribe(newTitle =>
        {
            // The update is posted to the UI thread, so a title change made on any thread reaches
            // the title text safely.
            Dispatcher.UIThread.Post(() => TitleBarText.Text = newTitle);
        });

        if (OperatingSystem.IsMacOS())
        {
            TitleBarText.FontFamily = new FontFamily("Helvetica Neue");
            TitleBar.Height = 30;
        }
        else if (OperatingSystem.IsWindows())
        {
            TitleBarText.FontFamily = new FontFamily("Segoe UI");

            this.GetObservable(WindowStateProperty).Subscribe(state =>
            {
                // When maximized, a 6-pixel margin is applied on the left, top and right of the
                // title bar, and the margin is removed otherwise.
                TitleBar.Margin = state == WindowState.Maximized ? new Thickness(6, 6, 6, 0) : new Thickness(0);
            });

            // set window size
            if (!App.Instance.Session.ProjectWindowMaximised)
            {
                // The default 1280×750 size applies only when the session does not restore a
                // maximized window.
                Width = 1280;
                Height = 750;
            }
        }

        // apply marketing screen mods if necessary
        if (App.Instance.Session.MarketingMode)
        {
            Marketing.ApplyMarketingMode(this);
        }

        // apply maximised state
        if (App.Instance.Session.ProjectWindowMaximised)
        {
            WindowState = WindowState.Maximized;
        }
        // wasFullscreen is captured by the subscription below and updated there, so
        // FullscreenChanged fires only on a real transition into or out of full screen.
        var wasFullscreen = WindowState == WindowState.FullScreen;
        this.GetObservable(WindowStateProperty).Subscribe(state =>
        {
            // The maximized flag is saved to the session on every state change, so entering full
            // screen stores false.
            App.Instance.Session.ProjectWindowMaximised = state == WindowState.Maximized;

            var isFullscreen = WindowState == WindowState.FullScreen;
            if (isFullscreen != wasFullscreen)
            {
                FullscreenChanged?.Invoke(this, isFullscreen);
                OnFullscreenChanged(isFullscreen);
                wasFullscreen = isFullscreen;
            }
        });

        // These are class handlers, so the counter rises and falls for every ContextMenu that
        // opens or closes, not only those in this window.
        MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((menu, e) =>
        {
            ++ContextMenuCount;
        }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);

        MenuBase.ClosedEvent.AddClassHandler<ContextMenu>((menu, e) =>
        {
            --ContextMenuCount;
        }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);

        FlyoutBase.IsOpenProperty.Changed.AddClassHandler<FlyoutBase>((flyout, args) =>
        {
            // Any new value other than true counts as a close. For example, opening then closing
            // one flyout gives +1 then −1, which brings FlyoutCount back to its previous value.
            switch (args.NewValue)
            {
                case true:
                    ++FlyoutCount;
                    break;
                default:
                    --FlyoutCount;
                    break;
            }
        });

        if (!App.Instance.Session.MarketingMode)
        {
            // In marketing mode no pointer poll timer is created, so OnPointerPoll never runs.
            PointerPoll = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Default, OnPointerPoll);
        }

        this.GetObservable(IsActiveProperty).Subscribe(isActive =>
        {
            // Whenever the window becomes active, any panel group or toolbar left hidden, for
            // example by the color picker, is shown again.
            if (IsActive)
            {
                if (PanelGroup.Hidden)
                {
                    PanelGroup.Show();
                }
                if (LeftMonitorToolbar.Hidden)
                {
                    LeftMonitorToolbar.Show();
                }
                if (RightMonitorToolbar.Hidden)
                {
                    RightMonitorToolbar.Show();
                }
            }
        });

        PanelGroup.BoundsProperty.Changed.AddClassHandler<PanelGroup>((panelGroup, args) =>
        {
            // The reported interface bounds are the panel group's bounds grown by its spacing on
            // every side.
            InterfaceBoundsChanged?.Invoke(this, panelGroup.Bounds.Inflate(panelGroup.Spacing));
        });

        // The drop label is recomputed after every layout pass of the panel group.
        PanelGroup.LayoutUpdated += (s, e) => UpdateDropLabel();

        // The opacity transition makes the drop label fade in and out instead of switching
        // instantly.
        dropLabel.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = OpacityProperty,
                Duration = App.Instance.Theme.FastTransitionDuration,
                Easing = App.Instance.Theme.DefaultTransitionEasing
            }
        };

        App.Instance.Session.RecentProjects.Changed += OnRecentProjectsChanged;
        App.Instance.Session.RecentImports.Changed += OnRecentImportsChanged;

        // Both recent-item menus are filled once here and rebuilt by the Changed handlers
        // subscribed just above.
        UpdateRecentItemsMenu(OpenRecent, App.Instance.Session.RecentProjects.Entries, OpenCommand);
        UpdateRecentItemsMenu(ImportRecent, App.Instance.Session.RecentImports.Entries, ImportCommand);

        Actions.RedoChanged += (s, action) =>
        {
            // The header shows "Redo" followed by the action's name, or plain "Redo" when there is
            // nothing to redo; the Undo handler below works the same way.
            UpdateMenuItemHeader("Redo", action == null ? "Redo" : $"Redo {action.Name}");
        };

        Actions.UndoChanged += (s, action) =>
        {
            UpdateMenuItemHeader("Undo", action == null ? "Undo" : $"Undo {action.Name}");
        };

        if (!OperatingSystem.IsMacOS())
        {
            // Outside macOS the Undo and Redo menu items are enabled explicitly.
            Undo.IsEnabled = true;
            Redo.IsEnabled = true;
        }

        // Publisher events are posted to the UI thread, so the publish and abort buttons can be
        // swapped even when the event is raised on another thread.
        Publisher.Started += (s, e) => Dispatcher.UIThread.Post(() =>
        {
            PublishButton.IsVisible = false;
            AbortPublishButton.IsVisible = true;
        });

        Publisher.Stopped += (s, e) => Dispatcher.UIThread.Post(() =>
        {
            PublishButton.IsVisible = true;
            AbortPublishButton.IsVisible = false;
        });

        PopupHost.Background = App.Instance.Theme.DialogBackground.ToAvaloniaBrush();

        App.Instance.ThemeChanged += (s, e) =>
        {
            PopupHost.Background = App.Instance.Theme.DialogBackground.ToAvaloniaBrush();
        };

        if (OperatingSystem.IsMacOS())
        {
            ShowActivated = false;
        }
    }

    public void ShowLoginPopup(string message = null, string cancelCaption = null)
    {
        // Any previous login cancellation source is disposed and replaced, so each login popup
        // gets its own token.
        CancelLogin?.Dispose();
        CancelLogin = new CancellationTokenSource();

        PopupHost.CloseOnClickAway = true;
        // Click-away closing stays on while the login popup is shown, and the continuation turns
        // it off on the captured UI synchronization context after the popup finishes.
        new Login(this, message, cancelCaption, CancelLogin)
            .ShowAsync().ContinueWith(_ => { PopupHost.CloseOnClickAway = false; },
                TaskScheduler.FromCurrentSynchronizationContext());
    }

    public void ShowBusyPopup(string caption, string title = null, Action onCancel = null)
    {
        // Only one busy popup exists at a time, because an existing one is closed before the new
        // one is created.
        CloseBusyPopup();

        BusyPopup = new Busy(this, onCancel)
        {
            Caption = caption,
            Title = title
        };
        BusyPopup.ShowAsync();
    }

    public void ShowAboutPopup(Task<Server.Api.InformationResponse> serviceInformation)
    {
        PopupHost.CloseOnClickAway = true;

        new About(serviceInformation).ShowAsync().ContinueWith(_ => { PopupHost.CloseOnClickAway = false; },
            TaskScheduler.FromCurrentSynchronizationContext());
    }

    public void CloseBusyPopup()
    {
        try
        {
            // An InvalidOperationException from Close is swallowed, and the reference is cleared
            // in either case, so calling this again is harmless.
            BusyPopup?.Close();
        }
        catch (InvalidOperationException)
        {
            // ignore
        }

        BusyPopup = null;
    }

    public void ShowNotSignedInPopup()
    {
        ShowPopup("Please sign in and try again.", "Not signed in");
    }

    public async Task ShowNoCreditsPopup()
    {
        var showUpgradeButton = false;
        var message = "You've run out of credits.";
        var title = "Out of Credits";

        // Only a signed-in User gets the replenish time, formatted as the month name, the day, the
        // time in 24-hour form and a literal "UTC". Only Basic subscribers also get the upgrade
        // prompt.
        if (App.Instance.Session.User is Authentication.User user)
        {
            message = "Credits will replenish " +
                      $"{user.CreditsReplenishAt:MMMM dd HH:mm 'UTC'}.";
            if (user.Subscription == Server.Api.Subscription.Basic)
            {
                message += "\n\nUpgrade your plan to continue uninterrupted.";
                showUpgradeButton = true;
            }
        }

        if (showUpgradeButton)
        {
            // With the upgrade button, the positive choice is "Upgrade Plan" and "OK" acts as the
            // decline. Any other case gets a single-button popup instead.
            var upgradePlan = await ShowYesNoPopup("Upgrade Plan", "OK", message, title);

            if (upgradePlan)
            {
                var command = new UpgradeAccount(this);
                command.Execute(App.Instance.Session.User);
            }
        }
        else
        {
            ShowPopup(message, title);
        }
    }

    public async Task<bool> ShowYesNoPopup(string positiveCaption, string negativeCaption,
        string text,
        string title = null, bool closeOnClickAway = false, double? width = null, Color4? positiveButtonText = null, Color4? positiveButtonBackground = null)
    {
        if (closeOnClickAway)
        {
            PopupHost.CloseOnClickAway = true;
        }

        var result = await new Twofold(text, title, width, positiveButtonText, positiveButtonBackground)
        {
            PositiveText = positiveCaption,
            NegativeText = negativeCaption
        }.ShowAsync();

        if (closeOnClickAway)
        {
            PopupHost.CloseOnClickAway = false;
        }

        // A dialog closed without a choice returns null, which counts here as false.
        return result.GetValueOrDefault();
    }

    public void ResetInterfaceLayout()
    {
        PanelGroup.ResetLayout();
    }

    public bool CheckMediaForImport(IList<Uri> paths)
    {
        // check media using user's license
        var valid = Core.Project.Clip.CanImport(App.Instance.License, paths);
        // The invalid list holds the requested paths that CanImport did not return as valid.
        var invalid = paths.Except(valid).ToList();
        if (invalid.Any())
        {
            string message;
            if (invalid.Count == 1)
            {
                // With one failure, a directory is shown by its full local path and a file by its
                // name only. Several failures are listed by file name, one per line.
                var isDir = Directory.Exists(invalid.First().LocalPath);
                message = $"Failed to import '{(isDir ? invalid.First().LocalPath : Path.GetFileName(invalid.First().LocalPath))}'.\nFile is unsupported or invalid";
            }
            else
            {
                message = $"Failed to import:\n{string.Join("\n", invalid.Select(p => Path.GetFileName(p.LocalPath)))}\n\nFiles are unsupported or invalid";
            }

            ShowPopup(message, "Unsupported Media", 360);
        }

        // The result is true when at least one path is valid. For example, with three paths of
        // which one is unsupported, the popup lists that one path and the method still returns
        // true, so the other two can be imported.
        return valid.Any();
    }

    public void ShowPopup(string text, string title = null, double? width = null)
    {
        // The dialog is shown without waiting; ShowPopupAsync below is the form that waits until
        // it closes.
        new SingleAction(text, title, width).ShowAsync();
    }

    public async Task ShowPopupAsync(string text, string title = null, double? width = null)
    {
        await new SingleAction(text, title, width).ShowAsync();
    }

    public async Task ShowUnsavedChangesPopup(Action onSaveOrDiscard, Action onAbort = null)
    {
        // With no project or no unsaved changes, neither callback is called, so callers get no
        // signal at all in that case.
        if (Project == null || !Project.HasUnsavedChanges)
        {
            return;
        }

        var title = Project.DiskPath == null ? "Unsaved Changes" : "Save Project";
        var result = (await new Threefold(
                Project.DiskPath != null ? $"Save changes to\n'{Path.GetFileName(Project.DiskPath.LocalPath)}' before closing?" : $"Do you want to save before closing?", title)
            {
                PositiveText = "Save",
                NegativeText = "Discard",
                NeutralText = "Cancel",
                Width = 360
            }.ShowAsync()).GetValueOrDefault(ThreefoldDialog.ButtonType.Neutral);

        switch (result)
        {
            case ThreefoldDialog.ButtonType.Positive:
                var saveCommand = new Save(this, App.Instance.License, () =>
                {
                    // onSaveOrDiscard runs only if, after the save command completes, the project
                    // reports no unsaved changes. A failed or aborted save runs onAbort instead.
                    if (Project != null && !Project.HasUnsavedChanges)
                    {
                        onSaveOrDiscard();
                    }
                }, () => { onAbort?.Invoke(); });
                Dispatcher.UIThread.Post(() => saveCommand.Execute(null));
                break;
            case ThreefoldDialog.ButtonType.Negative:
                onSaveOrDiscard();
                break;
            case ThreefoldDialog.ButtonType.Neutral:
                onAbort?.Invoke();
                break;
        }
    }

    public void ArmColorPicker(ColorPickerSource colorPickerTarget, Action<Color4?> onColorPicked, Action onDisarmed)
    {
        ColorPickerTarget = colorPickerTarget;
        ColorPickerArmed = true;
        OnColorPicked = onColorPicked;
        OnColorPickerDisarmed = onDisarmed;

        // hide the interface if we aren't in fit mode
        if (openglMonitor.ZoomState.Mode != ZoomMode.FitSpace)
        {
            PanelGroup.Hide();
            LeftMonitorToolbar.Hide();
            RightMonitorToolbar.Hide();
        }

        // The cursor comes from the application resource "Dropper"; if that resource is missing,
        // the cursor falls back to the default.
        Cursor = Application.Current?.Resources.TryGetValue("Dropper", out var cursor) == true ? cursor as Cursor : null;
        // Turning off hit testing on the dock lets the next press reach the window's
        // OnPointerPressed.
        Dock.IsHitTestVisible = false;

        // Video that is playing is paused when the picker is armed.
        if (Monitor != null && Monitor.Source != null && (Monitor.Source as IVideoPlayback)?.IsPlaying == true)
        {
            ((IVideoPlayback)Monitor.Source).Pause();
        }
    }

    public Task<bool> OpenBrowserAsync(Uri uri)
    {
        return Launcher.LaunchUriAsync(uri);
    }

    private void DisarmColorPicker()
    {
        Dock.IsHitTestVisible = true;

        ColorPickerArmed = false;
        Cursor = null;
        OnColorPickerDisarmed?.Invoke();

        // The panels and toolbars are shown again here whether or not ArmColorPicker actually hid
        // them.
        PanelGroup.Show();
        LeftMonitorToolbar.Show();
        RightMonitorToolbar.Show();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // While the picker is armed, the press is used for one pixel read and does not reach the
        // base handler, so it cannot also act on the controls underneath.
        if (ColorPickerArmed)
        {
            PickColor(e);
            DisarmColorPicker();
        }
        else
        {
            base.OnPointerPressed(e);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Every pointer move records the time of the latest movement.
        LastPointerEvent = DateTime.Now;
        // The hidden interface comes back on movement only when the pointer is over the frame, the
        // window is active and the picker is not armed.
        if (PointerOverFrame && IsActive && InterfaceHidden && !ColorPickerArmed)
        {
            ShowInterface();
        }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        if (!OperatingSystem.IsMacOS())
        {
            // Outside macOS, each menu item's shortcut gesture is registered as a window key
            // binding by walking the whole menu tree.
            RegisterHotKeys(GenericMenu);
        }

        LeftMonitorToolbar.AddTool(new Tools.User(this, App.Instance.Session, LeftMonitorToolbar));
        RightMonitorToolbar.AddTool(new Zoom(this));

        // OnLoadedAsync is not awaited here; any exception it throws is written to the trace
        // through the fault-only continuation.
        OnLoadedAsync().ContinueWith(t => Trace.WriteLine(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task OnLoadedAsync()
    {
        // On a first run as an anonymous user the login popup is shown, and the version and update
        // checks are skipped.
        if (App.Instance.Session.FirstRun && App.Instance.Session.User is Anonymous)
        {
            ShowLoginPopup();
        }
        else
        {
            var serviceInformation = await App.Instance.GetServiceInformation();

            // do an anonymous catch because we wont crash over this
            try
            {
                // Both version strings are parsed with Version, and a parse failure lands in the
                // catch below. For example, a minimum of "2.1" against a product version of "2.0"
                // shows the update popup.
                if (serviceInformation != null && new Version(serviceInformation.MinimumClientVersion) > new Version(App.Instance.ProductVersion))
                {
                    await ShowPopupAsync("Some Colori features may not work until you update.", "Update Recommended");
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine($"Error checking for minimum client version: {e}");
            }

            // The update check runs after the recommendation popup has been dismissed.
            await App.Instance.CheckForUpdates(this);
        }
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        try
        {
            base.OnClosing(e);

            if (PopupHost.IsOpen)
            {
                // e.Cancel must be set before the first await, because once the handler yields,
                // the close has already gone ahead; a close is always refused while a popup is
                // open.
                e.Cancel = true;
                return;
            }

            if (!DiscardChanges && Project != null && Project.HasUnsavedChanges)
            {
                e.Cancel = true;
                // The first close attempt is cancelled. Saving or discarding then sets
                // DiscardChanges and calls Close again, and that second attempt skips this branch.
                await ShowUnsavedChangesPopup(() =>
                {
                    DiscardChanges = true;
                    Close();
                });
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Error during OnClosing: {ex}");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // The capture object used by the monitor's image-update handler is released once the
        // window has closed.
        glassCapture.Dispose();
    }

    private void PickColor(PointerPressedEventArgs e)
    {
        // The position is taken relative to the monitor control and cut to whole pixels before the
        // read.
        var pos = e.GetPosition(openglMonitor);

        switch (ColorPickerTarget)
        {
            case ColorPickerSource.Monitor:
                OnColorPicked?.Invoke(Monitor.ReadPixel(new OpenTK.Mathematics.Vector2i((int)pos.X, (int)pos.Y)));
                break;
            case ColorPickerSource.MonitorUncorrected:
                OnColorPicked?.Invoke(Monitor.ReadUncorrectedPixel(new OpenTK.Mathematics.Vector2i((int)pos.X, (int)pos.Y)));
                break;
            default:
                // A picker target other than the two monitor sources throws.
                throw new ArgumentOutOfRangeException();
        }

        e.Handled = true;
    }

    private void RegisterHotKeys(Control control)
    {
        // Only menu items that have both a gesture and a command get a key binding.
        if (control is MenuItem { InputGesture: not null, Command: not null } menuItem)
        {
            KeyBindings.Add(new KeyBinding()
            {
                Gesture = menuItem.InputGesture,
                Command = menuItem.Command
            });
        }

        // The recursion visits every logical child, so nested submenu items are registered too.
        foreach (Control child in control.GetLogicalChildren())
        {
            RegisterHotKeys(child);
        }
    }
}
