/*
 * Takes snapshots of the render surface on request, for glass effects such as GlassBorder to read
 * through CaptureResult. Capture only sets a dirty flag. The snapshot is taken during the next
 * render of this control, by a custom draw operation that checks the flag, snapshots the whole
 * Skia surface, and hands the image back through a callback. That callback disposes the previous
 * image, stores the new one and clears the flag.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;

namespace Octopus.Colori.UI
{
    public class GlassCapture : Control, IGlassCapture
    {
        public SKImage? CaptureResult { get; private set; }
        private bool CaptureDirty { get; set; }

        /// <summary>
        /// No redraw is requested here, so nothing is captured until this control renders again.
        /// </summary>
        public void Capture()
        {
            CaptureDirty = true;
        }

        public override void Render(DrawingContext context)
        {
            // The lambdas read and write the control's state when the operation runs, not when it
            // is created.
            context.Custom(new GlassCaptureOperation(new Rect(default, Bounds.Size), () => CaptureDirty, (capture) =>
            {
                // The previous snapshot is disposed before it is replaced, so only one image is
                // held at a time.
                CaptureResult?.Dispose();
                CaptureResult = capture;
                CaptureDirty = false;
            }));
        }

        /// <summary>
        /// Leaves CaptureResult null, so a GlassBorder using this source draws only its tint.
        /// </summary>
        public void Dispose()
        {
            CaptureResult?.Dispose();
            CaptureResult = null;
        }

        private class GlassCaptureOperation : ICustomDrawOperation
        {
            private readonly Rect bounds;
            private Func<bool> IsDirty { get; set; }
            private Action<SKImage> OnCapture { get; set; }

            public GlassCaptureOperation(
                Rect bounds,
                Func<bool> isDirty,
                Action<SKImage> onCapture)
            {
                this.bounds = bounds;
                this.IsDirty = isDirty;
                this.OnCapture = onCapture;
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// Always returns false, so this operation never takes pointer input.
            /// </summary>
            public bool HitTest(Point p) => false;

            public void Render(ImmediateDrawingContext context)
            {
                // The lease feature exists only on the Skia backend. Elsewhere nothing is captured
                // and the flag stays set.
                var leaseFeature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
                if (leaseFeature == null)
                {
                    return;
                }

                using var lease = leaseFeature.Lease();

                var canvas = lease?.SkCanvas;
                var surface = lease?.SkSurface;

                if (surface is null || canvas is null)
                {
                    return;
                }

                // No capture is taken when the current transform cannot be inverted, for example
                // at a zero scale.
                if (!canvas.TotalMatrix.TryInvert(out var currentInvertedTransform))
                {
                    return;
                }

                if (IsDirty())
                {
                    // Snapshot copies the entire surface, not just this control's bounds.
                    // GlassBorder relies on this to draw at device origin.
                    OnCapture(surface.Snapshot());
                }
            }

            public Rect Bounds => bounds;

            public bool Equals(ICustomDrawOperation? other)
            {
                // Only the bounds are compared.
                return other is GlassCaptureOperation operation && operation.Bounds == bounds;
            }
        }
    }
}
