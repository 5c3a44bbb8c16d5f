/*
 * Draws a horizontal progress bar from three overlapping Grid children: a track, a clipped fill
 * rectangle whose width follows Percent, and a centered text label. The fill width is recomputed
 * when Percent changes and on every layout pass. CornerRadius applies one radius to the track, the
 * fill and the clipping border.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Octopus.Colori.UI
{
    /// <summary>
    /// Simple Progress Bar that works by updating the Percent property.
    /// </summary>
    public class Progress : Grid
    {
        private float percent;
        private float cornerRadius;

        public string Label
        {
            get => Text.Text;
            set => Text.Text = value;
        }

        public FontWeight FontWeight
        {
            get => Text.FontWeight;
            set => Text.FontWeight = value;
        }

        /// <summary>
        /// Percent is a fraction of the bar's width, not 0 to 100. At 0.5 on a 300-wide bar, the
        /// fill is 150 wide. The value is not clamped, and above 1 the border clips the extra
        /// width.
        /// </summary>
        public float Percent
        {
            get => percent;

            set
            {
                if (percent != value)
                {
                    percent = value;
                    Fill.Width = Math.Max(Bounds.Width, 0) * Percent;
                }
            }
        }

        public float CornerRadius
        {
            get => cornerRadius;

            set
            {
                cornerRadius = value;
                Fill.RadiusX = value;
                Fill.RadiusY = value;
                FillContainer.CornerRadius = new CornerRadius(value);
                Track.RadiusX = value;
                Track.RadiusY = value;
            }
        }

        private Border FillContainer { get; }
        private Rectangle Fill { get; }
        private Rectangle Track { get; }
        private TextBlock Text { get; }

        /// <summary>
        /// Constructor for Progress Bar.
        /// </summary>
        public Progress()
        {
            VerticalAlignment = VerticalAlignment.Top;
            HorizontalAlignment = HorizontalAlignment.Stretch;

            // Height = Height copies the grid's Height as it is now, and later changes to the
            // grid's Height are not passed on. CornerRadius is still 0 here, so the corners stay
            // square until that property is set.
            Track = new Rectangle
            {
                Height = Height,
                RadiusX = CornerRadius,
                RadiusY = CornerRadius,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Fill = App.Instance.Theme.SeekBarBackgroundColor.ToAvaloniaBrush()
            };

            FillContainer = new Border
            {
                Height = Height,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ClipToBounds = true,
                CornerRadius = new CornerRadius(CornerRadius)
            };

            Fill = new Rectangle
            {
                Height = Height,
                RadiusX = CornerRadius,
                RadiusY = CornerRadius,
                HorizontalAlignment = HorizontalAlignment.Left,
                Fill = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush()
            };

            // The border clips the fill to its rounded outline, so the fill never draws outside
            // the track's shape.
            FillContainer.Child = Fill;

            Text = new TextBlock
            {
                FontSize = 9,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = App.Instance.Theme.ProgressBarTextColor.ToAvaloniaBrush()
            };

            // The order of these calls sets the stacking: the track is at the back, the fill is
            // over it, and the text is on top.
            Children.Add(Track);
            Children.Add(FillContainer);
            Children.Add(Text);

            // Bounds.Width is 0 before the first layout, so the Percent setter alone would leave
            // the fill empty. Recomputing after each layout also makes the fill follow resizes.
            LayoutUpdated += (s, e) => Fill.Width = Math.Max(Bounds.Width, 0) * Percent;
        }
    }
}
