/*
 * Paints a frosted-glass panel behind its child. On each render it passes a custom draw operation
 * the image held by an IGlassCapture. The operation draws that image blurred, clipped to the
 * rounded bounds, and then fills the bounds with a tint. Nothing is drawn until a capture source
 * is set. Changes to CornerRadius, Tint or Opacity re-render through AffectsRender, and replacing
 * the capture source invalidates the visual directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using SkiaSharp;

namespace Octopus.Colori.UI
{
    /// <summary>
    /// Being a Decorator, it holds a single child, which is drawn above the glass that Render
    /// paints.
    /// </summary>
    public class GlassBorder : Decorator
    {
        /// <summary>
        /// Default 0, which gives square corners.
        /// </summary>
        public static readonly StyledProperty<float> CornerRadiusProperty =
            AvaloniaProperty.Register<GlassBorder, float>(nameof(CornerRadius));

        /// <summary>
        /// Default Color is all zeros, so the tint is fully transparent until it is set.
        /// </summary>
        public static readonly StyledProperty<Color> TintProperty =
            AvaloniaProperty.Register<GlassBorder, Color>(nameof(Tint));

        /// <summary>
        /// Corner Radius
        /// </summary>
        public float CornerRadius
        {
            get => GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        /// <summary>
        /// Tint
        /// </summary>
        public Color Tint
        {
            get => GetValue(TintProperty);
            set => SetValue(TintProperty, value);
        }

        private IGlassCapture? glassCapture;
        /// <summary>
        /// The capture source used to draw the glass effect.
        /// </summary>
        public IGlassCapture? GlassCapture
        {
            get => glassCapture;
            set
            {
                // GlassCapture is a plain field, not a styled property, so a change must request a
                // redraw itself.
                if (glassCapture != value)
                {
                    glassCapture = value;
                    InvalidateVisual();
                }
            }
        }

        static GlassBorder()
        {
            // Opacity is listed because the draw operation copies Opacity as a value and would
            // otherwise keep an old one.
            AffectsRender<GlassBorder>(CornerRadiusProperty, TintProperty, OpacityProperty);
        }

        public override void Render(DrawingContext context)
        {
            // The bounds are placed at the local origin, because the canvas already carries this
            // control's transform.
            if (GlassCapture is not null)
                context.Custom(new GlassDrawOperation(GlassCapture, new(default, Bounds.Size), CornerRadius, Tint, (float)Opacity));

        }

        /// <summary>
        /// Holds a fixed copy of the values from one Render call. Equals compares all of them so
        /// the renderer can tell whether the operation changed.
        /// </summary>
        private class GlassDrawOperation : ICustomDrawOperation
        {
            private readonly IGlassCapture glassCapture;
            private readonly Rect bounds;
            private readonly float cornerRadius;
            private readonly Color tint;
            private readonly float opacity;

            public GlassDrawOperation(
                IGlassCapture glassCapture,
                Rect bounds,
                float cornerRadius,
                Color tint,
                float opacity)
            {
                this.glassCapture = glassCapture;
                this.bounds = bounds;
                this.cornerRadius = cornerRadius;
                this.tint = tint;
                this.opacity = opacity;
            }

            public void Dispose()
            {
            }

            public Rect Bounds => bounds;

            public bool HitTest(Point p) => bounds.Contains(p);

            /// <summary>
            /// Draws the captured surface behind the control blurred, clipped to the rounded
            /// bounds, with the tint over it.
            /// </summary>
            public void Render(ImmediateDrawingContext context)
            {
                // The lease exists only on the Skia backend. Without it the method returns and
                // nothing is drawn.
                using var lease = (context.TryGetFeature(typeof(Avalonia.Skia.ISkiaSharpApiLeaseFeature)) as Avalonia.Skia.ISkiaSharpApiLeaseFeature)?.Lease();
                var canvas = lease?.SkCanvas;
                if (canvas is null)
                {
                    return;
                }
                var rect = new SKRect((float)bounds.Left, (float)bounds.Top, (float)bounds.Right, (float)bounds.Bottom);
                // Save and the matching Restore below undo both the clip and any matrix change
                // once drawing ends.
                canvas.Save();
                canvas.ClipRoundRect(new SKRoundRect(rect, cornerRadius), antialias: true);
                // With no capture yet, only the tint is drawn.
                if (glassCapture.CaptureResult is { } capture)
                {
                    // The capture is a snapshot of the whole surface in device pixels. Resetting
                    // the matrix draws it at device 0,0, so the pixels line up with what lies
                    // behind the control. The clip set earlier is already in device space and
                    // still applies. The saved matrix is then restored for the tint.
                    var matrix = canvas.TotalMatrix;
                    canvas.ResetMatrix();
                    // The blur sigma is 24 on both axes. The paint alpha scales the image. For
                    // example, an opacity of 0.5 gives (byte)127.5 = 127.
                    using var blur = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(24, 24), Color = SKColors.White.WithAlpha((byte)(255 * opacity)) };
                    canvas.DrawImage(capture, 0, 0, blur);
                    canvas.SetMatrix(matrix);
                }
                // The tint alpha is scaled by opacity. For example, A = 200 at opacity 0.5 gives
                // 100.
                using var paint = new SKPaint { Color = new SKColor(tint.R, tint.G, tint.B, (byte)(tint.A * opacity)) };
                canvas.DrawRect(rect, paint);
                canvas.Restore();
            }

            /// <summary>
            /// Equal only when every copied value matches and both operations use the same capture
            /// instance.
            /// </summary>
            public bool Equals(ICustomDrawOperation? other)
            {
                return other is GlassDrawOperation m &&
                    m.bounds == bounds &&
                    m.cornerRadius == cornerRadius &&
                    m.tint == tint &&
                    m.opacity == opacity &&
                    m.glassCapture == glassCapture;
            }
        }
    }
}
