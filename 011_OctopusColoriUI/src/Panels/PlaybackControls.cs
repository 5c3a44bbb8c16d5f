/*
 * A horizontal strip of controls for an IVideoPlayback: an optional mute button, a seek bar over
 * the clip's frame range, a play/pause button and a clickable time readout. Seek bar gestures
 * become BeginSeek, TrySeek and EndSeek calls, while playback events push the current frame back
 * into the seek bar and the readout. Playback subscriptions are made in the constructor, redone on
 * attach to the visual tree and dropped on detach. The readout shows source timecode, frame count
 * or elapsed time, picked from a context menu; the last received timecode is kept so that a mode
 * change redraws at once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Animation;
using Avalonia.Input;
using Avalonia.Threading;
using Octopus.Colori.Core.IO.Video;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.UI.Commands;

namespace Octopus.Colori.UI.Panels;

public class PlaybackControls : StackPanel
{
	public SeekBar SeekBar { get; private set; }

	/// <summary>
	/// A display control with children, a foreground and a Set method, distinct from the
	/// Core.Maths.Timecode value kept in PlaybackTimecode.
	/// </summary>
	private Timecode Timecode { get; set; }
	/// <summary>
	/// Assigned only when the playback has audio; MuteOrUnmute checks HasAudio before touching it.
	/// </summary>
	private IconButton AudioButton { get; set; }
	private IconButton PlayPauseButton { get; set; }
	private IVideoPlayback Playback { get; set; }

	private TimeDisplayMode TimeDisplayMode { get; set; }
	/// <summary>
	/// The last timecode from a presented, missing or seek frame; it stays null until the first
	/// such event.
	/// </summary>
	private Octopus.Colori.Core.Maths.Timecode? PlaybackTimecode { get; set; }

	public PlaybackControls(IVideoPlayback playback)
	{
		ClipToBounds = true;
		Playback = playback;

		Orientation = Orientation.Horizontal;
		VerticalAlignment = VerticalAlignment.Stretch;
		HorizontalAlignment = HorizontalAlignment.Right;
		// Right-to-left layout puts the first child added at the far right, so from left to right
		// the strip reads readout, play/pause, seek bar, audio; the seek bar switches back to
		// left-to-right so its values increase to the right.
		FlowDirection = FlowDirection.RightToLeft;
		Spacing = 10;

		// The default mode is source timecode only when the clip metadata carries a start
		// timecode; otherwise it is elapsed time.
		if (playback.Clip?.Metadata is IMetadata metadata && metadata.StartTimecode is not null)
		{
			TimeDisplayMode = TimeDisplayMode.Timecode;
		}
		else
		{
			TimeDisplayMode = TimeDisplayMode.Time;
		}

		if (playback.HasAudio)
		{
			AudioButton = new IconButton(FontIconGlyph.Audio, true, 18);
			AudioButton.Click += MuteOrUnmute;
			ToolTip.SetTip(AudioButton, "Mute");
			Children.Add(AudioButton);
		}

		SeekBar = new SeekBar
		{
			FlowDirection = FlowDirection.LeftToRight,
			Margin = new Thickness(0, 0, 0, 0),
			Padding = new Thickness(0, 0, 0, 0),
			Width = 200,
			Height = 16,
			Minimum = Playback.FirstFrame,
			Maximum = Playback.LastFrame,
			Value = Playback.FirstFrame,
			VerticalAlignment = VerticalAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Right
		};
		SeekBar.SeekStarted += (sender, e) =>
		{
			Playback.BeginSeek();
			// On a single-frame clip the seek itself is skipped, but BeginSeek still pairs with
			// the EndSeek in SeekEnded.
			if (Playback.LastFrame != Playback.FirstFrame)
			{
				Playback.TrySeek((uint)SeekBar.Value, false);
			}
		};

		SeekBar.SeekEnded += (sender, e) =>
		{
			if (Playback.LastFrame != Playback.FirstFrame)
			{
				// Only the final seek when the drag ends passes true; the seeks at the start and
				// during the drag pass false.
				Playback.TrySeek((uint)SeekBar.Value, true);
			}
			Playback.EndSeek();
		};

		SeekBar.SeekValueChanged += (sender, e) =>
		{
			Playback.TrySeek((uint)SeekBar.Value, false);
		};

		// Jogging acts only while paused and is ignored during playback. It reads the seek bar's
		// current value, not the frame argument, and wraps each step in its own BeginSeek and
		// EndSeek.
		EventHandler<ulong> OnJog = (sender, frame) =>
		{
			if (!Playback.IsPlaying)
			{
				if (Playback.LastFrame != Playback.FirstFrame)
				{
					Playback.BeginSeek();
					Playback.TrySeek((uint)SeekBar.Value, true);
					Playback.EndSeek();
				}
			}
		};
		SeekBar.JogBackward += OnJog;
		SeekBar.JogForward += OnJog;

		Children.Add(SeekBar);

		PlayPauseButton = new IconButton(FontIconGlyph.Play, true, 22);
		PlayPauseButton.Click += PlayOrPause;
		Children.Add(PlayPauseButton);

		Timecode = new Timecode();

		var timecodeConfigIcon = new FontIcon(FontIconGlyph.Settings, true)
		{
			VerticalAlignment = VerticalAlignment.Top,
			FontSize = 12,
			Padding = new(0, 1, 3, 0),
			Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
			RenderTransformOrigin = new RelativePoint(0.4, 0.5, RelativeUnit.Relative),
			Transitions = [
				new TransformOperationsTransition
				{
					Property = RenderTransformProperty,
					Duration = App.Instance.Theme.DefaultTransitionDuration,
					Easing = App.Instance.Theme.DefaultTransitionEasing,
				}
			]
		};

		var timecodeButton = new Border
		{
			VerticalAlignment = VerticalAlignment.Center,
			Height = 20,
			Child = Timecode,
			CornerRadius = new CornerRadius(4),
			Background = Brushes.Transparent,
			Padding = new Thickness(4, 2, 4, 1),
		};

		// Hovering over a visible readout inserts the settings icon once at index 0 and rotates it
		// by 270 degrees; leaving removes it and resets the rotation and background.
		timecodeButton.PointerEntered += (s, e) =>
		{
			if (!Timecode.IsVisible) return;
			if (!Timecode.Children.Contains(timecodeConfigIcon))
			{
				Timecode.Children.Insert(0, timecodeConfigIcon);
			}
			timecodeConfigIcon.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("rotate(270deg)");
			timecodeButton.Background = new OpenTK.Mathematics.Color4(128, 128, 128, 64).ToAvaloniaBrush();
		};
		timecodeButton.PointerExited += (s, e) =>
		{
			if (Timecode.Children.Contains(timecodeConfigIcon))
			{
				Timecode.Children.Remove(timecodeConfigIcon);
			}
			timecodeConfigIcon.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("rotate(0deg)");
			timecodeButton.Background = Brushes.Transparent;
		};
		timecodeButton.PointerPressed += OnTimecodePressed;
		Children.Add(timecodeButton);

		// OnAttachedToVisualTree unsubscribes before subscribing, so attaching after construction
		// does not double these handlers.
		SubscribePlayback();
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		UnsubscribePlayback();
		SubscribePlayback();
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);
		// Once detached, the control no longer receives frame or state updates.
		UnsubscribePlayback();
	}

	private void SubscribePlayback()
	{
		Playback.StateChanged += OnPlaybackStateChanged;
		Playback.PresentedFrame += OnPlaybackPresentedFrame;
		Playback.FrameDropped += OnPlaybackFrameDropped;
		Playback.FrameMissing += OnPlaybackFrameMissing;
		Playback.PresentedSeekFrame += OnPlaybackPresentedSeekFrame;
	}

	private void UnsubscribePlayback()
	{
		Playback.StateChanged -= OnPlaybackStateChanged;
		Playback.PresentedFrame -= OnPlaybackPresentedFrame;
		Playback.FrameDropped -= OnPlaybackFrameDropped;
		Playback.FrameMissing -= OnPlaybackFrameMissing;
		Playback.PresentedSeekFrame -= OnPlaybackPresentedSeekFrame;
	}

	private void MuteOrUnmute(object? sender, EventArgs e)
	{
		if (Playback.HasAudio)
		{
			Playback.Muted = !Playback.Muted;
			AudioButton.Icon = Playback.Muted ? FontIconGlyph.AudioMuted : FontIconGlyph.Audio;
			ToolTip.SetTip(AudioButton, Playback.Muted ? "Unmute" : "Mute");
		}
	}

	/// <summary>
	/// Does nothing while NotReady. Velocity is reset to Normal both after pausing and before
	/// playing.
	/// </summary>
	private void PlayOrPause(object? sender, EventArgs e)
	{
		if (Playback.State != Core.Playback.State.NotReady)
		{
			if (Playback.IsPlaying)
			{
				Playback.Pause();
				Playback.Velocity = PlaybackVelocity.Normal;
			}
			else
			{
				Playback.Velocity = PlaybackVelocity.Normal;
				Playback.Play();
			}
		}
	}

	private void OnPlaybackStateChanged(object? sender, EventArgs e)
	{
		// The work is posted to the UI thread because it changes controls. The switch reads
		// Playback.State when the posted action runs, not when the event was raised.
		Dispatcher.UIThread.Post(() =>
		{
			switch (Playback.State)
			{
				case Core.Playback.State.Ready:
					PlayPauseButton.Icon = FontIconGlyph.Play;
					SeekBar.Value = (double)Playback.FirstFrame;
					Playback.Velocity = PlaybackVelocity.Normal;
					break;
				case Core.Playback.State.Paused:
				case Core.Playback.State.PausedEnd:
				case Core.Playback.State.ReachedEnd:
					PlayPauseButton.Icon = FontIconGlyph.Play;
					break;
				case Core.Playback.State.Stopped:
					PlayPauseButton.Icon = FontIconGlyph.Play;
					Playback.Velocity = PlaybackVelocity.Normal;
					break;
				case Core.Playback.State.NotReady:
					PlayPauseButton.Icon = FontIconGlyph.Play;
					SeekBar.Value = (double)Playback.FirstFrame;
					break;
				// Any state not listed above shows the Pause icon.
				default:
					PlayPauseButton.Icon = FontIconGlyph.Pause;
					break;
			}
		});
	}

	/// <summary>
	/// The text uses the normal color only when the presented frame equals the requested one; a
	/// different or null presented frame gives the warning color. The first update also reveals the
	/// readout at 0.8 opacity.
	/// </summary>
	private void OnPlaybackPresentedFrame(ulong requestedFrame, ulong? presentedFrame, in Core.Maths.Timecode timecode)
	{
		SeekBar.Value = requestedFrame;
		PlaybackTimecode = timecode;
		Timecode.Set(TimeDisplayFromTimecode(timecode));
		Timecode.Foreground = requestedFrame == presentedFrame ? App.Instance.Theme.DefaultTextColor : App.Instance.Theme.DefaultWarningTextColor;
		if (!Timecode.IsVisible)
		{
			Timecode.IsVisible = true;
			Timecode.Opacity = 0.8;
		}
	}

	/// <summary>
	/// A dropped frame moves the seek bar and tints the readout, but it leaves the shown text and
	/// the stored timecode as they were.
	/// </summary>
	private void OnPlaybackFrameDropped(ulong requestedFrame, ulong? presentedFrame, in Core.Maths.Timecode timecode)
	{
		SeekBar.Value = requestedFrame;
		Timecode.Foreground = App.Instance.Theme.DefaultWarningTextColor;
	}

	/// <summary>
	/// Same as a presented frame, except that the readout is always tinted with the error color.
	/// </summary>
	private void OnPlaybackFrameMissing(ulong requestedFrame, ulong? presentedFrame, in Core.Maths.Timecode timecode)
	{
		SeekBar.Value = requestedFrame;
		PlaybackTimecode = timecode;
		Timecode.Set(TimeDisplayFromTimecode(timecode));
		Timecode.Foreground = App.Instance.Theme.DefaultErrorTextColor;
		if (!Timecode.IsVisible)
		{
			Timecode.IsVisible = true;
			Timecode.Opacity = 0.8;
		}
	}

	/// <summary>
	/// Unlike the other frame events, this leaves the seek bar alone, since the user is moving it.
	/// </summary>
	private void OnPlaybackPresentedSeekFrame(ulong requestedFrame, ulong? presentedFrame, in Core.Maths.Timecode timecode)
	{
		PlaybackTimecode = timecode;
		Timecode.Set(TimeDisplayFromTimecode(timecode));
		Timecode.Foreground = App.Instance.Theme.DefaultTextColor;
		if (!Timecode.IsVisible)
		{
			Timecode.IsVisible = true;
			Timecode.Opacity = 0.8;
		}
	}

	/// <summary>
	/// The Timecode entry is listed only when the clip has a start timecode. The entry for the
	/// current mode is checked, and picking an entry redraws from PlaybackTimecode if one has
	/// arrived.
	/// </summary>
	private void OnTimecodePressed(object? sender, PointerPressedEventArgs e)
	{
		if (!Timecode.IsVisible) return;
		var contextMenu = new ContextMenu();

		Action<string, TimeDisplayMode> addModeItem = (label, mode) =>
		{
			contextMenu.Items.Add(new MenuItem
			{
				Header = label,
				ToggleType = MenuItemToggleType.CheckBox,
				IsChecked = TimeDisplayMode == mode,
				Command = new Lambda(() =>
				{
					TimeDisplayMode = mode;
					if (PlaybackTimecode is not null)
					{
						Timecode.Set(TimeDisplayFromTimecode(PlaybackTimecode.Value));
					}
				})
			});
		};

		if (Playback.Clip?.Metadata is IMetadata metadata && metadata.StartTimecode is not null)
		{
			addModeItem("Timecode", TimeDisplayMode.Timecode);
		}
		addModeItem("Frame", TimeDisplayMode.Frame);
		addModeItem("Time", TimeDisplayMode.Time);

		contextMenu.Open(Timecode);
	}

	/// <summary>
	/// Converts the incoming timecode to a frame count at the clip's framerate and subtracts the
	/// start timecode's frames, or zero when there is none. For example, with a start of 100 frames
	/// and an incoming 250, Frame mode shows 150 and Time mode builds elapsed time from 150 frames.
	/// Timecode mode, missing metadata or a frame before the start all return the input unchanged
	/// with ShowFrameOnly cleared.
	/// </summary>
	private Core.Maths.Timecode TimeDisplayFromTimecode(in Core.Maths.Timecode timecode)
	{
		if (Playback?.Clip?.Metadata is IMetadata metadata)
		{
			var currentFrames = timecode.TotalFrames(metadata.Framerate);
			ulong startFrames = metadata.StartTimecode is not null ? (ulong)metadata.StartTimecode.Value.TotalFrames(metadata.Framerate) : 0;
			// Keeps the unsigned subtraction below from wrapping around when the current frame
			// precedes the start timecode.
			if (startFrames <= currentFrames)
			{
				switch (TimeDisplayMode)
				{
					case TimeDisplayMode.Frame:
						Timecode.ShowFrameOnly = true;
						return new Octopus.Colori.Core.Maths.Timecode((uint)(currentFrames - startFrames), 0, 0, null);
					case TimeDisplayMode.Time:
						Timecode.ShowFrameOnly = false;
						return new Octopus.Colori.Core.Maths.Timecode(currentFrames - startFrames, metadata.Framerate, null);
				}
			}
		}
		Timecode.ShowFrameOnly = false;
		return timecode;
	}
}
