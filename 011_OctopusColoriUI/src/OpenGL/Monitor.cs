/*
 * Shows the display frame of an image playback source on an OpenGL surface, placed and scaled by
 * the session's shared zoom state, and lets the user pan, zoom and toggle fullscreen. Setting
 * Source moves the open and close subscriptions from the old playback to the new one. Opening a
 * source subscribes to its frame updates, and each update sets the upside-down flag and asks for a
 * redraw. GL init builds the compositor that blits or clears each frame, and deinit disposes it
 * along with the visualisations. The fit modes recompute origin and percent when bounds,
 * orientation, interface bounds or the zoom mode change, while pointer and gesture input switch
 * the zoom to free mode.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.OpenGL;
using Avalonia.Rendering;
using Octopus.Colori.Core;
using Octopus.Colori.Core.IO.Image;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Project;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.UI.OpenGL.Compositor;
using Octopus.Colori.UI.Windows;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI.OpenGL {
	public class Monitor : Surface, IMonitor, ICustomHitTest {

		#region Properties

		private IImagePlayback source;
		/// <summary>
		/// OnSourceChanged runs only on a real change, so assigning the same playback again does
		/// not subscribe its handlers a second time.
		/// </summary>
		public IImagePlayback Source {
			get => source;
			set {
				if ( source != value ) {
					IImagePlayback oldSource = source;
					source = value;
					OnSourceChanged( oldSource, source );
				}
			}
		}
		public event EventHandler<Tuple<IImagePlayback, IImagePlayback>> SourceChanged;
		public event EventHandler ImageUpdated;


		public Visualisations Visualisations { get; private set; }

		/// <summary>
		/// The zoom state belongs to the session rather than to this control, so a change made
		/// anywhere else through the session also reaches OnZoomStateChanged here.
		/// </summary>
		public ZoomState ZoomState => App.Instance.Session.MonitorZoomState;

		private Compositor.Compositor Compositor { get; set; }

		private bool DragActive { get; set; }
		private Point PreDragPointerPosition { get; set; }
		private Vector2 PreDragZoomOrigin { get; set; }

		/// <summary>
		/// Held in device pixels, scaled in OnInterfaceBoundsChanged so it matches Dimensions;
		/// while it is null, FitSpace fits the frame to the whole monitor.
		/// </summary>
		private Rect? InterfaceBounds { get; set; }

		#endregion

		#region Construction

		public Monitor() {
			ZoomState.Changed += OnZoomStateChanged;

			// Passing true for handled events lets magnify gestures reach this control even when a
			// child has already marked them handled.
			AddHandler( Gestures.PointerTouchPadGestureMagnifyEvent, OnGestureMagnify, RoutingStrategies.Bubble, true );
		}

		#endregion

		#region Event Handling

		protected override void OnLoaded( RoutedEventArgs e ) {
			base.OnLoaded( e );

			// Interface bounds are only reported when the root is a project window; otherwise
			// InterfaceBounds stays null.
			if ( VisualRoot is IProjectWindow projectWindow ) {
				projectWindow.InterfaceBoundsChanged += OnInterfaceBoundsChanged;
			}
		}

		#endregion

		#region HIt Testing

		public bool HitTest( Point point ) {
			return Bounds.Contains( point );
		}

		#endregion

		#region Pixel Sampling

		public Color4? ReadPixel( Vector2i coord ) {
			if ( Source?.DisplayFrame == null ) {
				return null;
			}
			return ReadFramePixel( Source.DisplayFrame, coord );
		}

		public Color4? ReadUncorrectedPixel( Vector2i coord ) {
			if ( Source?.DisplayFrameUncorrected == null ) {
				return null;
			}
			return ReadFramePixel( Source.DisplayFrameUncorrected, coord );
		}

		/// <summary>
		/// Maps a point in logical control coordinates to an image pixel. It returns null when the
		/// point falls outside the image as displayed.
		/// </summary>
		private Color4? ReadFramePixel( IFrame frame, Vector2i coord ) {
			Vector2i dims = frame.Dimensions;

			// Account for orientation
			if ( frame.Metadata.Orientation.IsTransposed() ) {
				dims = new Vector2i( dims.Y, dims.X );
			}

			// Scales to device pixels and flips Y so the point shares the bottom-left origin of
			// ZoomState.Origin.
			Vector2 center = coord.ToVector2() * (float)VisualRoot.RenderScaling;
			center.Y = this.Dimensions.Y - center.Y;
			// This works out to (center - origin) / percent. For example, origin (100,50), percent
			// 0.5 and center (300,250) give pixel (400,400).
			Vector2i loc = ( ( center - ZoomState.Origin ) / ( ZoomState.Percent * dims.ToVector2() ) * dims.ToVector2() ).ToVector2i();
			if ( this.UpsideDown ) {
				// A frame drawn upside down is mirrored vertically, so the row index is mirrored
				// to match.
				loc.Y = dims.Y - loc.Y - 1;
			}

			IImageClip imageClip = Source.Clip as IImageClip;
			if ( loc.X < 0 || loc.Y < 0 || loc.X >= dims.X || loc.Y >= dims.Y ) {
				return null;
			}

			return frame.ReadPixel( loc, ComputeContext.DefaultQueue, imageClip.CorrectionState.ExplicitGammaSpace );
		}

		#endregion

		#region Control Events

		/// <summary>
		/// ImageUpdated fires after every pass, whether the frame was blitted or the surface was
		/// cleared.
		/// </summary>
		protected override void OnOpenGlRender( GlInterface gl, IImage2D computeImage ) {
			base.OnOpenGlRender( gl, computeImage );

			// Clear if no source
			if ( Source != null && Source.DisplayFrame != null ) {
				// Compositor can be null if not fully initialised yet or errored out
				Compositor?.Blit( Source.DisplayFrame, computeImage, ZoomState );
			} else {
				Compositor?.Clear( computeImage );
			}

			ImageUpdated?.Invoke( this, EventArgs.Empty );
		}

		/// <summary>
		/// The compositor and visualisations are disposed before base deinit disposes the render
		/// context they were built on.
		/// </summary>
		protected override void OnOpenGlDeinit( GlInterface gl ) {
			// Dispose compositor
			if ( Compositor != null) {
				Compositor.Dispose();
				Compositor = null;
			}

			// Clean up GPU stuff
			if ( Visualisations != null ) {
				Visualisations.Dispose();
				Visualisations = null;
			}

			base.OnOpenGlDeinit( gl );
		}

		protected override void OnOpenGlInit( GlInterface gl ) {
			// Base init must run first, because it creates the Context that the compositor
			// constructor takes.
			base.OnOpenGlInit( gl );

			IProjectWindow projectWindow = VisualRoot as IProjectWindow;

			Vector3 backgroundColor = App.Instance.Session.MarketingMode ? App.Instance.Theme.FullscreenBackground : App.Instance.Theme.Background;

			// Compositor
			Compositor = new Compositor.Compositor( Context, App.Instance.ComputeContext, backgroundColor );

			// Background
			EventHandler<bool> fullscreenChangedHandler = ( sender, isFullscreen ) => {
				if ( Compositor != null ) {
					Compositor.BackgroundColor = new Vector4( isFullscreen || App.Instance.Session.MarketingMode ? App.Instance.Theme.FullscreenBackground : App.Instance.Theme.Background, 1f );
					RequestNextFrameRendering();
				}
			};
			projectWindow.FullscreenChanged += fullscreenChangedHandler;

			EventHandler<ITheme> themeChangedHandler = ( sender, args ) => {
				if ( Compositor != null ) {
					Compositor.BackgroundColor = new Vector4( App.Instance.Session.MarketingMode || projectWindow.Fullscreen ? App.Instance.Theme.FullscreenBackground : App.Instance.Theme.Background, 1f );
					RequestNextFrameRendering();
				}
			};
			App.Instance.ThemeChanged += themeChangedHandler;

			// Visualisations
			Visualisations = new Visualisations( this, App.Instance.ComputeContext );
		}

		/// <summary>
		/// Only Opened and Closed are attached here; DisplayFrameUpdated is attached once the
		/// source opens. A null source still requests a frame, so the next render pass clears the
		/// surface.
		/// </summary>
		private void OnSourceChanged( IImagePlayback oldSource, IImagePlayback source ) {
			if ( oldSource != null ) {
				// Detaching from the old source stops its open, close and frame events reaching
				// this monitor.
				oldSource.Opened -= OnSourceOpened;
				oldSource.Closed -= OnSourceClosed;
				oldSource.DisplayFrameUpdated -= OnSourceFrameUpdated;
			}

			if ( source == null ) {
				RequestNextFrameRendering();
			} else {
				source.Opened += OnSourceOpened;
				source.Closed += OnSourceClosed;
			}

			SourceChanged?.Invoke( this, new Tuple<IImagePlayback, IImagePlayback>( oldSource, source ) );
		}

		/// <summary>
		/// Matches the native window's colour and gamma space to the clip metadata, starts
		/// listening for frames, then re-fits the view.
		/// </summary>
		private void OnSourceOpened( IPlayback playback, EventArgs e ) {
			IImagePlayback imagePlayback = playback as IImagePlayback;
			if ( imagePlayback != null ) {
				// If source image has file colour space, set the monitor to use it
				if ( TopLevel.GetTopLevel( this ) is Window win ) {
					if ( imagePlayback.Clip?.Metadata is IMetadata imageMetadata ) {
						NativeWindow.SetColorGammaSpace( win, imageMetadata.ColorSpace, imageMetadata.GammaSpace );
					}
				}

				// Wire up display frame updated event
				imagePlayback.DisplayFrameUpdated += OnSourceFrameUpdated;

				// Zoom to fit
				ZoomToFit();
			}
		}

		private void OnSourceFrameUpdated( IPlayback playback, EventArgs e ) {
			// Setting UpsideDown flips the render transform and, through OnUpsideDownChanged,
			// triggers ZoomToFit.
			UpsideDown = Source.DisplayFrame != null ? Source.DisplayFrame.Metadata.UpsideDown : false;
			RequestNextFrameRendering();
		}

		/// <summary>
		/// Only frame updates are detached; Opened and Closed stay attached until Source changes.
		/// </summary>
		private void OnSourceClosed( IPlayback playback, EventArgs e ) {
			IImagePlayback imagePlayback = playback as IImagePlayback;
			if ( imagePlayback != null ) {
				imagePlayback.DisplayFrameUpdated -= OnSourceFrameUpdated;
			}
		}

		#endregion

		#region Orientation

		protected override void OnUpsideDownChanged() {
			ZoomToFit();
		}

		#endregion

		#region Mouse Events

		protected override void OnPointerWheelChanged( PointerWheelEventArgs e ) {
			base.OnPointerWheelChanged( e );

			// On macOS the wheel pans by 40 device pixels per delta unit. Y is negated unless the
			// view is upside down, because screen Y grows downward while the zoom origin's Y grows
			// upward. Passing null for the percent keeps the current zoom.
			if ( OperatingSystem.IsMacOS() ) {
				// Panning
				Vector2 delta = new Vector2( (float)e.Delta.X, UpsideDown ? (float)e.Delta.Y : -(float)e.Delta.Y );
				delta *= (float)VisualRoot.RenderScaling * 40f;

				ZoomState.Change( ZoomState.Origin - delta, null, ZoomMode.Free );
			} else {
				// Zooming
				double zoomPercent = Math.Exp( e.Delta.Y * 0.1 );
				Vector2 mouseLoc = e.GetPosition( this ).ToVector2() * (float)VisualRoot.RenderScaling;
				mouseLoc.Y = this.Dimensions.Y - mouseLoc.Y;
				// This keeps the image point under the cursor fixed. For example, cursor
				// (500,300), origin (100,100) and factor 2 give a new origin of (-300,-100).
				Vector2 newZoomOrigin = ( mouseLoc - ( mouseLoc - ZoomState.Origin ) * (float)zoomPercent );
				ZoomState.Change( (Vector2)newZoomOrigin.ToVector2i(), ZoomState.Percent * (float)zoomPercent, ZoomMode.Free );
			}

			e.Handled = true;
		}

		protected override void OnPointerPressed( PointerPressedEventArgs e ) {
			base.OnPointerPressed( e );

			if ( !DragActive ) {
				// Begin view drag
				if ( e.GetCurrentPoint( null ).Properties.IsMiddleButtonPressed ) {
					DragActive = true;
					BeginDrag( e.GetPosition( null ) );
				}
			}
			// Toggle full screen
			if( e.ClickCount == 2) {
				OnDoubleClick();
			}
		}

		protected override void OnPointerReleased( PointerReleasedEventArgs e ) {
			base.OnPointerReleased( e );

			// End view drag
			if ( DragActive ) {
				DragActive = false;
				EndDrag();
			}
		}

		protected override void OnPointerMoved( PointerEventArgs e ) {
			base.OnPointerMoved( e );

			if ( DragActive ) {
				Drag( e.GetPosition( null ) );
			}
		}

		#endregion

		#region Drag

		private void BeginDrag( Point pointerPosition ) {
			PreDragPointerPosition = pointerPosition;
			PreDragZoomOrigin = ZoomState.Origin;
		}

		private void EndDrag() {
		}

		/// <summary>
		/// The offset is measured from the press point each time rather than from the last move, so
		/// rounding does not build up during a long drag.
		/// </summary>
		private void Drag( Point pointerPosition ) {
			Vector2 zoomDelta = ( pointerPosition - PreDragPointerPosition ).ToVector2() * (float)VisualRoot.RenderScaling;
			if ( !UpsideDown ) {
				zoomDelta.Y = -zoomDelta.Y;
			}
			ZoomState.Change( PreDragZoomOrigin + zoomDelta, null, ZoomMode.Free );
		}

		#endregion

		#region Double Click

		private void OnDoubleClick() {
			IProjectWindow window = VisualRoot as IProjectWindow;
			window.Fullscreen = !window.Fullscreen;
		}

		#endregion

		#region Gestures

		private void OnGestureMagnify( object sender, PointerDeltaEventArgs e ) {
			// Zooming
			double zoomPercent = Math.Exp( e.Delta.X * 0.5 );
			Vector2 mouseLoc = e.GetPosition( this ).ToVector2() * (float)VisualRoot.RenderScaling;
			mouseLoc.Y = this.Dimensions.Y - mouseLoc.Y;
			Vector2 newZoomOrigin = ( mouseLoc - ( mouseLoc - ZoomState.Origin ) * (float)zoomPercent );
			ZoomState.Change( newZoomOrigin, ZoomState.Percent * (float)zoomPercent, ZoomMode.Free );

			e.Handled = true;
		}

		#endregion

		#region Zoom State

		private void OnInterfaceBoundsChanged( object sender, Rect rect ) {
			InterfaceBounds = rect * VisualRoot.RenderScaling;
			ZoomToFit();
		}

		protected override void OnBoundsChanged( AvaloniaPropertyChangedEventArgs e ) {
			base.OnBoundsChanged( e );
			ZoomToFit();
		}

		private void OnZoomStateChanged( object sender, ZoomStateChange[] changes ) {
			if ( changes.Contains( ZoomStateChange.Mode ) ) {
				// Switching to FitWindow or FitSpace re-runs the fit; Free leaves the view as it is.
				if ( ZoomState.Mode == ZoomMode.FitWindow || ZoomState.Mode == ZoomMode.FitSpace ) {
					ZoomToFit();
				}
			}
			if ( changes.Contains( ZoomStateChange.Origin ) || changes.Contains( ZoomStateChange.Percent ) ) {
				RequestNextFrameRendering();
			}
		}

		/// <summary>
		/// Does nothing when there is no frame or when the mode is Free, because the switch has no
		/// case for Free.
		/// </summary>
		private void ZoomToFit() {
			if ( Source?.DisplayFrame == null ) {
				return;
			}

			IFrame frame = Source.DisplayFrame;
			switch ( ZoomState.Mode ) {
				case ZoomMode.FitWindow:
					Dimensions.FitAspectRatio( frame.Dimensions.AspectRatio( frame.Metadata.Orientation.IsTransposed() ), out Vector2i loc, out Vector2i dims );
					// Percent is the fitted width over the displayed image width, which is the
					// image height when the orientation is transposed. A 3840x2160 frame fitted
					// into a 1920x1080 surface gives 0.5.
					ZoomState.Change( loc.ToVector2(), (float)dims.X / (float)( frame.Metadata.Orientation.IsTransposed() ? frame.Dimensions.Y : frame.Dimensions.X ) );
					break;
				case ZoomMode.FitSpace:
					// Get the biggest area not obscured
					Func<Vector2i, Vector4i> fitInContainer = container => {
						container.FitAspectRatio( frame.Dimensions.AspectRatio( frame.Metadata.Orientation.IsTransposed() ), out Vector2i pos, out Vector2i size );
						return new Vector4i( pos, size );
					};

					// s is the position and r the size. Because the comparisons are strict, a tie
					// keeps the earlier strip, and if no strip has positive area both stay zero.
					Vector2i r = Vector2i.Zero;
					Vector2i s = Vector2i.Zero;
					if ( InterfaceBounds != null ) {
						Rect ib = InterfaceBounds.Value;

						// Top
						Vector4i top = fitInContainer( new Vector2i( Dimensions.X, (int)ib.Top ) );
						if ( top.Zw.Area() > r.Area() ) {
							s = top.Xy;
							r = top.Zw;
						}
						// Bottom
						Vector4i bot = fitInContainer( new Vector2i( Dimensions.X, Dimensions.Y - (int)ib.Bottom ) );
						if ( bot.Zw.Area() > r.Area() ) {
							// The bottom strip starts at the interface's bottom edge, so its Y is
							// offset by ib.Bottom.
							s = new Vector2i( bot.X, (int)ib.Bottom );
							r = bot.Zw;
						}
						// Left
						Vector4i left = fitInContainer( new Vector2i( (int)ib.Left, Dimensions.Y ) );
						if ( left.Zw.Area() > r.Area() ) {
							s = left.Xy;
							r = left.Zw;
						}
						// Right
						Vector4i right = fitInContainer( new Vector2i( Dimensions.X - (int)ib.Right, Dimensions.Y ) );
						if ( right.Zw.Area() > r.Area() ) {
							// The right strip starts at the interface's right edge, so the fitted
							// X is shifted by ib.Right.
							s = new Vector2i( (int)ib.Right + right.X, right.Y );
							r = right.Zw;
						}

						if ( !UpsideDown ) {
							// The strips are measured from the top, so Y is converted to a
							// bottom-left origin. For example, height 1000, Y 100 and fitted
							// height 300 give 600.
							s.Y = Dimensions.Y - ( s.Y + r.Y );
						}
					} else {
						// Full monitor
						Dimensions.FitAspectRatio( frame.Dimensions.AspectRatio( frame.Metadata.Orientation.IsTransposed() ), out s, out r );
					}

					ZoomState.Change( s.ToVector2(), (float)r.X / (float)( frame.Metadata.Orientation.IsTransposed() ? frame.Dimensions.Y : frame.Dimensions.X ) );
					break;
			}
		}

		#endregion

	}
}
