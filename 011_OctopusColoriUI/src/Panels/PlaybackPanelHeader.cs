/*
 * Keeps one playback object in step with a chosen clip and shows a playback control bar in the
 * header while a video clip is open. Setting PlaybackSource raises PlaybackSourceChanged and then
 * OnPlaybackSourceChanged, which either reuses the current playback when it supports the new clip
 * or disposes it and creates a new one from the clip. When a new playback is an image playback, it
 * becomes the window monitor's source. The playback's Opened and Closed events add and remove the
 * PlaybackControls child, and panel width changes resize its seek bar. Migrate hands the playback,
 * source and control bar to another header, and unloading closes and disposes the playback.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Project;
using Octopus.Colori.UI.Windows;
using System;
using System.Threading;

namespace Octopus.Colori.UI.Panels
{
    /// <summary>
    /// A panel header that manages a playback context and a playback control bar.
    /// </summary>
    public class PlaybackPanelHeader : PanelHeader
    {
        /// <summary>
        /// The source for the controlled playback context, or <see langword="null" /> for no playback.
        /// </summary>
        public IClip PlaybackSource
        {
            get => playbackSource;
            set
            {
                // The equality check stops a repeated assignment of the same clip from reopening
                // it. The event fires before the playback is rebuilt, so its handlers see the new
                // source while Playback still serves the old one.
                if (playbackSource != value)
                {
                    var oldValue = playbackSource;

                    playbackSource = value;
                    PlaybackSourceChanged?.Invoke(this, playbackSource);
                    OnPlaybackSourceChanged(oldValue, playbackSource);
                }
            }
        }
        /// <summary>
        /// Occurs when <see cref="PlaybackSource" /> changed.
        /// </summary>
        public event EventHandler<IClip?>? PlaybackSourceChanged;

        /// <summary>
        /// Gets or sets whether the panel shows the playback controls.
        /// </summary>
        public bool PlaybackControlsHidden
        {
            get => playbackControlsHidden;
            set
            {
                if (playbackControlsHidden != value)
                {
                    playbackControlsHidden = value;

                    // The bar exists only while a video clip is open; with no bar the flag is just
                    // stored, and OnClipOpened applies it to the next bar it builds.
                    if (PlaybackControls != null)
                    {
                        PlaybackControls.IsVisible = !playbackControlsHidden;
                    }
                }
            }
        }

        /// <summary>
        /// Creates a new <see cref="PlaybackPanelHeader" />.
        /// </summary>
        public PlaybackPanelHeader()
        {
        }

        /// <summary>
        /// Migrates the contents of the current panel to the specified one.
        /// </summary>
        /// <param name="to">The panel to migrate contents to.</param>
        public void Migrate(PlaybackPanelHeader to)
        {
            if (Playback != null)
            {
                // The handlers move to the target before the playback itself does, so later Opened
                // or Closed events build or remove the control bar in the target header rather
                // than in this one.
                Playback.Opened -= OnClipOpened;
                Playback.Closed -= OnClipClosed;
                Playback.Opened += to.OnClipOpened;
                Playback.Closed += to.OnClipClosed;
            }
            to.Playback = Playback;
            Playback = null;
            // The backing field is copied directly instead of through the property, so neither
            // header raises PlaybackSourceChanged and the clip is not reopened.
            to.playbackSource = playbackSource;
            playbackSource = null;
            if (PlaybackControls != null)
            {
                // The same bar instance is reparented, then docked again in its new parent, and
                // its visibility follows the target's hidden flag rather than this header's.
                Children!.Remove(PlaybackControls);
                to!.Children!.Add(PlaybackControls!);
                DockPanel.SetDock(PlaybackControls!, Dock.Right);
                to.PlaybackControls = PlaybackControls;
                PlaybackControls = null;
                to.PlaybackControls!.IsVisible = !to.playbackControlsHidden;
            }
        }

        /// <inheritdoc />
        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);

            Panel.SizeChanged += OnPanelSizeChanged;
        }
        /// <inheritdoc />
        protected override void OnUnloaded(RoutedEventArgs e)
        {
            base.OnUnloaded(e);

            Panel.SizeChanged -= OnPanelSizeChanged;
            // The playback is closed only if it is open, then disposed. Resetting it to null means
            // a later source change creates a fresh playback.
            if (Playback != null)
            {
                if (Playback.IsOpen)
                {
                    Playback.Close();
                }
                Playback.Dispose();
                Playback = null;
            }
        }
        private void OnPanelSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged && PlaybackControls != null)
            {
                // The seek bar grows or shrinks by how far the panel differs from the default
                // width. For example, with a default of 300, a new width of 400 gives 184 + 100 =
                // 284. A panel more than 184 narrower than the default clamps to 0.
                PlaybackControls.SeekBar.Width = Math.Max(0, SeekBarWidth + (e.NewSize.Width - App.Instance.Theme.DefaultPanelWidth));
            }
        }
        private void OnPlaybackSourceChanged(IClip? oldSource, IClip? source)
        {
            // The window is dereferenced with a null-forgiving operator below, so this header must
            // sit inside a project window when its source changes.
            var window = TopLevel.GetTopLevel(this) as IProjectWindow;

            if (Playback != null)
            {
                // The playback is discarded when the source is cleared or when it cannot handle
                // the new clip; otherwise it is kept and reused for the new clip.
                if (source == null || !Playback.SupportsClip(source))
                {
                    Playback.Close();
                    Playback.Dispose();
                    Playback = null;
                }
            }
            if (source == null)
            {
                window!.Monitor.Source = null;
            }
            else
            {
                if (Playback == null)
                {
                    // The playback is built with the app's compute context, the window's audio
                    // context and the current synchronization context. Its Opened and Closed
                    // handlers are attached before Open is called, so opening it already builds
                    // the control bar. The monitor source is set only when a playback is created.
                    Playback = source.CreatePlayback(App.Instance.ComputeContext, window!.AudioContext, SynchronizationContext.Current!);
                    Playback.Opened += OnClipOpened;
                    Playback.Closed += OnClipClosed;

                    if (Playback is IImagePlayback imagePlayback)
                    {
                        window.Monitor.Source = imagePlayback;
                    }
                }
                else
                {
                    // Closing the reused playback first raises Closed, which removes the old
                    // control bar before the new clip opens.
                    Playback.Close();
                }
                // Any result other than Error.None tears the playback down, leaving Playback null
                // so the next source change starts from scratch.
                if (Playback.Open(source, App.Instance.License) != Error.None)
                {
                    if (Playback.IsOpen)
                    {
                        Playback.Close();
                    }
                    Playback.Dispose();
                    Playback = null;
                }
            }
        }
        /// <summary>
        /// Called when the playback opens the source.
        /// </summary>
        /// <param name="playback">The playback.</param>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnClipOpened(IPlayback playback, EventArgs e)
        {
            if (playback is IVideoPlayback videoPlayback)
            {
                // A new control bar is built on every open, and only for video playbacks; other
                // playback kinds get no bar.
                PlaybackControls = new PlaybackControls(videoPlayback);
                PlaybackControls.IsVisible = !playbackControlsHidden;
                Children!.Add(PlaybackControls);
                DockPanel.SetDock(PlaybackControls, Dock.Right);
                // Only a surplus over the default width is added here. For example, a 250-wide
                // panel with a default of 300 keeps the bar at 184.
                PlaybackControls!.SeekBar.Width = SeekBarWidth + Math.Max(0, Panel.Width - App.Instance.Theme.DefaultPanelWidth);
            }
        }
        /// <summary>
        /// Called when the playback closes the source.
        /// </summary>
        /// <param name="playback">The playback.</param>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnClipClosed(IPlayback playback, EventArgs e)
        {
            if (playback is IVideoPlayback)
            {
                Children!.Remove(PlaybackControls!);
                PlaybackControls = null;
            }
        }
        /// <inheritdoc />
        protected override void ApplyTileLayout()
        {
            base.ApplyTileLayout();

            // In tile layout the bar is removed from the children but the reference is kept, so
            // ApplyTitlebarLayout can put it back. The Contains check there keeps it from being
            // added twice.
            if (PlaybackControls != null)
            {
                Children!.Remove(PlaybackControls);
            }
        }
        /// <inheritdoc />
        protected override void ApplyTitlebarLayout()
        {
            base.ApplyTitlebarLayout();

            if (PlaybackControls != null && !Children!.Contains(PlaybackControls))
            {
                Children!.Add(PlaybackControls);
            }
        }

        /// <summary>
        /// Gets the width of the seek bar.
        /// </summary>
        protected virtual double SeekBarWidth => 184;
        /// <summary>
        /// Gets or sets the playback.
        /// </summary>
        protected IPlayback? Playback { get; set; }
        /// <summary>
        /// Gets the playback control bar.
        /// </summary>
        protected PlaybackControls? PlaybackControls { get; private set; }

        private IClip? playbackSource = null;
        private bool playbackControlsHidden = false;
    }
}
