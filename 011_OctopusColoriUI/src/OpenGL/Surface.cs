/*
 * Base OpenGL control that owns the render context. GL init creates the context, forwards its
 * ForceRender request to schedule another frame and raises RenderContextCreated; deinit raises
 * RenderContextDestroyed and then disposes it. The control also reports its size in device pixels
 * and draws an upside-down flag as a vertical flip about its centre. Bounds and flip changes go to
 * virtual hooks that subclasses override.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.OpenGL;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.GPU.Render;
using OpenTK.Mathematics;
using IContext = Octopus.Colori.GPU.Render.IContext;

namespace Octopus.Colori.UI.OpenGL {
	public class Surface : GLCLControlBase, ISurface {

		#region Properties

		public IContext Context { get; private set; }

		/// <summary>
		/// The logical size is scaled to device pixels and truncated, so 800.5 at scale 1.5 gives
		/// 1200. This needs VisualRoot, so it only works while the control is attached.
		/// </summary>
		public Vector2i Dimensions => new Vector2i( (int)( Bounds.Size.Width * VisualRoot.RenderScaling ), (int)( Bounds.Size.Height * VisualRoot.RenderScaling ) );

		public event EventHandler<IContext> RenderContextCreated;
		public event EventHandler<IContext> RenderContextDestroyed;

		protected override Octopus.Colori.GPU.Compute.IContext ComputeContext => App.Instance.ComputeContext;

		private bool upsideDown = false;
		public bool UpsideDown {
			get => upsideDown;
			set {
				if ( upsideDown != value ) {
					upsideDown = value;
					// The flip is about the centre set in the constructor, so the control keeps
					// its place on screen when it flips.
					RenderTransform = new ScaleTransform( 1, upsideDown ? -1 : 1 );
					OnUpsideDownChanged();
				}
			}
		}

		#endregion

		#region Construction

		public Surface() : base() {
			RenderTransformOrigin = new RelativePoint( 0.5, 0.5, RelativeUnit.Relative );
		}

		#endregion

		#region Event Handling

		static Surface() {
			// A class-wide handler registered once, which routes each instance's Bounds change to
			// its own OnBoundsChanged.
			BoundsProperty.Changed.AddClassHandler<Surface>( ( o, e ) => o.OnBoundsChanged( e ) );
		}


		protected virtual void OnUpsideDownChanged() {
		}

		protected virtual void OnBoundsChanged( AvaloniaPropertyChangedEventArgs e ) {
		}
		

		protected override void OnOpenGlRender( GlInterface gl, IImage2D computeImage ) {
			// Override me
		}

		protected override void OnOpenGlDeinit( GlInterface gl ) {
			
			if ( Context != null ) {
				// Listeners are told before disposal, so they can release resources tied to the
				// context while it is still valid.
				RenderContextDestroyed?.Invoke( this, Context );
				Context.Dispose();
				Context = null;
			}
		}

		protected override void OnOpenGlInit( GlInterface gl ) {
			
			// GPU
			Context = new Octopus.Colori.GPU.OpenGL.Render.Context( this, gl );
			Context.ForceRender += () => RequestNextFrameRendering();

			RenderContextCreated?.Invoke( this, Context );
		}

		#endregion

	}
}
