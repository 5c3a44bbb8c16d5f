/*
 * Handles the project window's events: opening, creating and closing projects, drag-and-drop of
 * project and media files, keyboard playback control, and automatic hiding of the interface in
 * full screen. Opening a project file can come from a drop or a path. It is deferred until the
 * license is ready and runs on the UI thread. It asks for confirmation when the current project
 * has unsaved changes. Opened projects get Changed and Saved handlers that keep the title and the
 * recent-projects list in step, and those handlers are removed again on close. A pointer poll
 * tracks whether the pointer is over the window frame and shows or hides the panels and toolbars
 * from that.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DialogHostAvalonia;
using Octopus.Colori.Audio.SoundFlow;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Project;
using Octopus.Colori.GPU.Render;
using Octopus.Colori.UI.Commands;
using Octopus.Colori.UI.Panels;
using Octopus.Colori.UI.Panels.Effects;
using Octopus.Colori.UI.Panels.Export;
using Octopus.Colori.UI.Session;
using OpenTK.Mathematics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;

using ContextMenu = Avalonia.Controls.ContextMenu;


namespace Octopus.Colori.UI
{
    public partial class ProjectWindow : Window, Windows.IProjectWindow
    {
        private void SetTitleBarColor(Vector3 color)
        {
            // Alpha is fixed at 1, so the title bar and dock are always painted opaque; ToArgb
            // packs the channels into one ARGB integer, which is cast to uint for
            // Color.FromUInt32.
            var c = new Color4(color.X, color.Y, color.Z, 1.0f);
            var brush = new SolidColorBrush(Avalonia.Media.Color.FromUInt32((uint)c.ToArgb()));
            TitleBar.Background = brush;
            Dock.Background = brush;
        }

        public void TryOpen(Uri path)
        {
           var action = new Action(() =>
           {
               // The extension is lowercased before comparing, so upper-case project extensions
               // also match; files with any other extension are silently ignored here.
               if (System.IO.Path.GetExtension(path.LocalPath).ToLower() == $".{Octopus.Colori.Core.Project.File.Extension}")
               {
                   // With unsaved changes the open is passed as a callback to the popup, so it
                   // only happens once the user confirms.
                   if (Project != null && Project.HasUnsavedChanges)
                       ShowUnsavedChangesPopup(() => OpenProject(path));
                   else
                       OpenProject(path);
               }
           });

            // Note: Motivation behind this is that the opening of the project trigger UI interaction, which wont be allowed before UI is loaded.
            if (App.Instance.License.IsReady)
            {
                Dispatcher.UIThread.Post(action);
            }
            else
            {
                // The handler is subscribed once per call, and each firing posts the same deferred
                // open to the UI thread.
                App.Instance.License.Ready += (s, e) => Dispatcher.UIThread.Post(action);
            }
        }

        public void NewProject(string? name = null)
        {
            Project = new(App.Instance, name ?? "Unsaved Project");
        }

        public void OpenProject(Uri path)
        {
            try
            {
                // path is passed by ref, so the constructor can replace it, and the catch block
                // then removes whichever value path holds from the recent list.
                Project = new(App.Instance, ref path, App.Instance.License);
            }
            catch (Exception e)
            {
                // Removing the failed path keeps a broken entry from being offered again under
                // Open Recent.
                App.Instance.Session.RecentProjects.Remove(path);
                ShowPopup($"Failed to open '{path.LocalPath}'.\n{e.Message}", "Error opening project");
            }
        }

        public void CloseProject()
        {
            Project = null;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Disarm color picker if escape is pressed
            if (ColorPickerArmed)
            {
                if (e.Key == Key.Escape)
                {
                    DisarmColorPicker();
                }
                // Don't want to propagate any key event when picker is armed
                e.Handled = true;
                // Returning here means no other shortcut, including Space for playback, runs while
                // the picker is armed.
                return;
            }

            // Play/pause playback of the monitor
            if (e.Key == Key.Space)
            {
                var focusedControl = FocusManager?.GetFocusedElement();
                // Space is left alone while a TextBox has focus, so typing a space in a text field
                // does not toggle playback.
                if (focusedControl is not TextBox && Monitor != null)
                {
                    if (Monitor.Source is IVideoPlayback playback)
                    {
                        if (playback.IsPlaying)
                        {
                            playback.Pause();
                        }
                        else if (!playback.IsSeeking)
                        {
                            playback.Play();
                        }
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Reached for every other key, and for Space when the monitor source is not a video
            // playback, so those keys keep the default handling.
            base.OnKeyDown(e);
        }

        private void OnDragOver(object? sender, DragEventArgs e)
        {
            var files = e.Data.GetFiles();
            // Null when the drag carries no files, false when the list is empty; neither is
            // `true`, so both end up with DragDropEffects.None.
            bool? isFileEnabled = files?.Any();
            
            // Ignore drops made up only of effect files
            if (isFileEnabled is true)
                if (files!.All(f => System.IO.Path.GetExtension(f.Path.LocalPath).ToLower() == ".colori-effect"))
                    isFileEnabled = false;

            e.DragEffects = isFileEnabled is true ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDragDrop(object? sender, DragEventArgs e)
        {
            var files = e.Data.GetFiles();
            if (files == null || !files.Any())
                return;
            List<Uri> uris = new();
            foreach (var file in files)
            {
                uris.Add(file.Path);
            }

            // Only a drop of exactly one project file opens it; a project file dropped together
            // with other files goes down the import path instead.
            if (uris.Count == 1 && System.IO.Path.GetExtension(uris[0].LocalPath).ToLower() == $".{Octopus.Colori.Core.Project.File.Extension}")
            {
                TryOpen(uris[0]);
                e.Handled = true;
            }
            else
            {
                // When the media check fails the drop is consumed without creating a project, so
                // no empty project is left behind.
                if (!CheckMediaForImport(uris))
                {
                    e.Handled = true;
                    return;
                }

                // Dropping media with no project open first creates an unsaved project to import
                // into.
                if (Project == null)
                {
                    NewProject();
                }

                var payload = new DragDropPayload(uris);
                if (!Project!.OnDragDrop(Actions, App.Instance.License, sender, ref payload, App.Instance.Session.RecentImports))
                    ShowPopup("Failed to import invalid media", "Invalid Media");
                e.Handled = true;
            }
        }

        private void OnProjectOpened(File project)
        {
            // add recent projects list
            if (project.DiskPath != null)
                App.Instance.Session.RecentProjects.Add(project.DiskPath);
            
            // On macOS the window title shows only the project name, while other platforms prefix
            // the application name.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                Title = project.Name;
            else
                Title = $"OCTOPUS Colori - {project.Name}";
            // These subscriptions are paired with the unsubscriptions in OnProjectClosed; without
            // them a closed project would keep driving this window's title.
            project.Changed += OnProjectChanged;
            project.Saved += OnProjectSaved;
            ProjectOpened?.Invoke(project);

            // A collection is forced after the project switch, so memory held by the previous
            // project can be reclaimed right away.
            GC.Collect();
        }

        private void OnProjectClosed(File project)
        {
            project.Changed -= OnProjectChanged;
            project.Saved -= OnProjectSaved;
            Title = $"OCTOPUS Colori";
            // Actions is cleared on close, so entries recorded against the closed project do not
            // carry over to the next one.
            Actions.Clear();
            ProjectClosed?.Invoke(project);

            // Clear failed custom luts, if there was any issues initiating the luts.
            App.Instance.License.Correction?.LutLibrary.ClearFailedCustomLuts();
            
            GC.Collect();
        }

        private void OnProjectChanged(object? sender, File project)
        {
            // The asterisk is appended only once, so repeated changes leave a single trailing '*';
            // OnProjectSaved rewrites the title without it.
            if (Title != null && !Title.EndsWith('*'))
                Title += '*';
            ProjectChanged?.Invoke(project);
        }

        private void OnProjectSaved(object? sender, File project)
        {
            // Saving, including to a new location, records the project's current disk path in the
            // recent-projects list.
            App.Instance.Session.RecentProjects.Add(project.DiskPath);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                Title = project.Name;
            else
                Title = $"OCTOPUS Colori - {project.Name}";
            ProjectSaved?.Invoke(project);
        }

        private void OnRenderContextCreated(object? sender, IContext renderContext)
        {
            // The audio context is created together with the render context and disposed in
            // OnRenderContextDestroyed, so both share one lifetime.
            AudioContext = Context.CreateContext();
            RenderContextCreated?.Invoke(this, renderContext);

            renderContext.BackgroundColor = App.Instance.Theme.Background;
            // The background follows later theme changes, and RequestRender asks for a redraw so
            // the new colour shows without waiting for other activity.
            App.Instance.ThemeChanged += (s, e) =>
            {
                if (renderContext != null)
                {
                    renderContext.BackgroundColor = App.Instance.Theme.Background;
                    renderContext.RequestRender();
                }
            };
        }

        private void OnRenderContextDestroyed(object? sender, IContext renderContext)
        {
            RenderContextDestroyed?.Invoke(this, renderContext);

            (AudioContext as IDisposable)?.Dispose();
            AudioContext = null;
        }

        private void OnMonitorSourceChanged(object? sender, Tuple<IImagePlayback?, IImagePlayback?> oldAndNewSource)
        {
            UpdateDropLabel();
        }

        private void UpdateDropLabel()
        {
            // The drop hint is shown only while the monitor has no source.
            var visible = Monitor.Source == null;
            dropLabel.IsVisible = visible;
            if (visible)
            {
                // Translates a control's origin into window coordinates so that bounds from
                // different parents can be compared; for example, a panel at (0,0) inside a parent
                // placed at (200,50) becomes the rectangle starting at (200,50).
                Func<Visual, Rect> visibleBoundsForControl = (control) =>
                {
                    var globalPoint = control.TranslatePoint(new Point(0, 0), this)!.Value;
                    return new Rect(globalPoint, control.Bounds.Size);
                };

                // Check if label intersects any panel
                foreach (var panel in PanelGroup.Panels)
                {
                    if (visibleBoundsForControl(panel).Intersects(visibleBoundsForControl(dropLabel)))
                    {
                        // The label stays visible for layout, but it is made transparent while any
                        // panel overlaps it.
                        dropLabel.Opacity = 0;
                        return;
                    }
                }
            }
            dropLabel.Opacity = 1;
        }

        private void OnFullscreenChanged(bool fullscreen)
        {
            if (fullscreen)
            {
                TitleBar.IsVisible = false;
                // On Windows, full screen turns off the client-area extension that the hidden
                // custom title bar relies on, and leaving full screen turns it back on.
                if (OperatingSystem.IsWindows()) this.ExtendClientAreaToDecorationsHint = false;
                UpdateMenuItemHeader("ToggleFullscreen", "Exit full screen");
            }
            else
            {
                TitleBar.IsVisible = true;
                if (OperatingSystem.IsWindows()) this.ExtendClientAreaToDecorationsHint = true;
                // macOS uses its own wording and capitalisation for this menu entry.
                UpdateMenuItemHeader("ToggleFullscreen", OperatingSystem.IsMacOS() ? "Enter Full Screen" : "Full screen");
            }
        }

        private void OnPointerPoll(object? sender, EventArgs e)
        {
            // On Windows the frame size is multiplied by RenderScaling to match Position and the
            // pointer. For example, 1000×600 at a scaling of 1.5 becomes 1500×900.
            // X11 reports no frame size without a window manager: the client area stands in.
            var frameSize = OperatingSystem.IsWindows() ? FrameSize!.Value * RenderScaling : FrameSize ?? ClientSize;
            var frameBounds = new Rect(new Point(Position.X, Position.Y), frameSize);
            Point pointerPosition = NativePointer.Position;
            // PointerOverFrame records the last state, so the enter and exit handlers fire only on
            // a change, not on every poll.
            if (frameBounds.Contains(pointerPosition))
            {
                if (!PointerOverFrame)
                {
                    PointerOverFrame = true;
                    OnPointerEnteredFrame();
                }
            }
            else if (PointerOverFrame)
            {
                PointerOverFrame = false;
                OnPointerExitedFrame();
            }

            // Auto-hide needs all of the following: full screen, two seconds without a pointer
            // event, the pointer over the frame but not over the panels, a monitor source, a zoom
            // mode other than FitSpace, and no open context menus or flyouts. Because this is
            // checked on every poll, the interface is hidden again as soon as all of them hold.
            if (Fullscreen && DateTime.Now - LastPointerEvent > TimeSpan.FromSeconds(2) && PointerOverFrame && !PanelGroup.IsPointerOver && Monitor.Source is not null && openglMonitor.ZoomState.Mode != ZoomMode.FitSpace && ContextMenuCount <= 0 && FlyoutCount <= 0)
            {
                HideInterface();

                // Hide mouse if mouse is inside window bounds, but not over frame
                if (!NativePointer.Hidden)
                {
                    // Only this poll hides the cursor; HideInterface itself leaves the cursor
                    // alone.
                    NativePointer.Hide();
                }
            }
        }

        private void ShowInterface()
        {
            PanelGroup.Show();
            LeftMonitorToolbar.Show();
            RightMonitorToolbar.Show();

            // Show mouse again if hidden by external event
            if (NativePointer.Hidden)
            {
                NativePointer.Show();
            }
        }

        private void HideInterface()
        {
            PanelGroup.Hide();
            LeftMonitorToolbar.Hide();
            RightMonitorToolbar.Hide();
        }

        private void OnPointerEnteredFrame()
        {
            // The interface is restored on entering the frame only while the window is active and
            // the colour picker is not armed.
            if (InterfaceHidden && IsActive && !ColorPickerArmed)
                ShowInterface();
        }

        private void OnPointerExitedFrame()
        {
            // Unlike the poll, this hide on exit does not require full screen or an idle timeout.
            if (!InterfaceHidden && Monitor.Source is not null && ContextMenuCount <= 0 && FlyoutCount <= 0 && openglMonitor.ZoomState.Mode != ZoomMode.FitSpace)
                HideInterface();
        }

        private void OnRecentProjectsChanged(object? sender, RecentFiles e)
        {
            UpdateRecentItemsMenu(OpenRecent, e.Entries, OpenCommand);
        }

        private void OnRecentImportsChanged(object? sender, RecentFiles e)
        {
            UpdateRecentItemsMenu(ImportRecent, e.Entries, ImportCommand);
        }

        private void UpdateRecentItemsMenu(MenuItem container, IReadOnlyCollection<RecentFile> entries, System.Windows.Input.ICommand command)
        {
            //Note: Cannot update menu items unless on the UI thread, so do so just after.
            Dispatcher.UIThread.Post(() =>
            {
                if (OperatingSystem.IsMacOS())
                {
                    var menu = NativeMenu.GetMenu(this);
                    var nativeContainer = menu?.FindItem(container.Name!);
                    // Only items bound to this command are removed, so other items in the same
                    // submenu, such as a clear entry, survive each rebuild.
                    nativeContainer.Menu.Items.OfType<NativeMenuItem>().Where(i => i.Command == command).ToList().ForEach(i => nativeContainer.Menu.Items.Remove(i));
                    // Entries are inserted in reverse at index 0, so the final order matches the
                    // list: entries A, B, C insert C, then B, then A, giving A, B, C above the
                    // surviving items.
                    foreach (var entry in entries.Reverse())
                    {
                        var item = new NativeMenuItem { Header = entry.DiskPath.LocalPath, Command = command, CommandParameter = entry.DiskPath };
                        nativeContainer.Menu.Items.Insert(0, item);
                    }
                    // An empty list disables the submenu instead of showing it empty.
                    nativeContainer.IsEnabled = entries.Any();
                    (ClearRecentProjectsCommand as ClearRecentList)?.Refresh();
                    (ClearRecentImportsCommand as ClearRecentList)?.Refresh();
                }
                else
                {
                    // Same rebuild as the macOS branch, applied to the window's own menu items.
                    container.Items.OfType<MenuItem>().Where(i => i.Command == command).ToList().ForEach(i => container.Items.Remove(i));
                    foreach (var entry in entries.Reverse())
                    {
                        var item = new MenuItem
                        {
                            Header = entry.DiskPath.LocalPath,
                            Command = command,
                            CommandParameter = entry.DiskPath
                        };
                        container.Items.Insert(0, item);
                    }
                    container.IsEnabled = entries.Any();
                }
            });
        }

        private void UpdateMenuItemHeader(string name, string header)
        {
            if (OperatingSystem.IsMacOS())
            {
                var menu = NativeMenu.GetMenu(this);
                if (menu == null)
                    return;
                // When the window has no native menu on macOS, the rename is silently skipped.
                menu.RenameItem(name, header);
            }
            else
            {
                GenericMenu.RenameItem(name, header);
            }
        }

        private void OnPopupOpened(object? sender, DialogOpenedEventArgs e)
        {
            // Hide the native menu while a popup is shown
            var menu = NativeMenu.GetMenu(this);
            if (menu != null)
                DotNext.Collections.Generic.Collection.ForEach(menu.Items.OfType<NativeMenuItem>(), i => i.IsVisible = false);
            // Chrome is removed while a dialog is shown, and OnPopupClosing restores the native
            // items and PreferSystemChrome.
            ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.NoChrome;
        }

        private void OnPopupClosing(object? sender, DialogClosingEventArgs e)
        {
            var menu = NativeMenu.GetMenu(this);
            if (menu != null)
                DotNext.Collections.Generic.Collection.ForEach(menu.Items.OfType<NativeMenuItem>(), i => i.IsVisible = true);
            ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.PreferSystemChrome;
        }

        private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (GenericMenu.IsOpen)
            {
                // While the menu is open, a press on the title bar is left unhandled and starts
                // neither a maximize toggle nor a drag.
                e.Handled = false;
                return;
            }

            // Double click toggles between maximized and normal window
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                // Returning here keeps the second click of a double click from also starting a
                // move drag.
                return;
            }

            // Only the left button starts a window move.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        }
    }
}
