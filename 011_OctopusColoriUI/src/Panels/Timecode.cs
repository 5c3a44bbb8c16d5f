/*
 * Shows a timecode as two adjacent text blocks. Set splits the text at the first digit from 1 to
 * 9: what comes before it goes in a dimmed first block, and the rest goes in the second. When
 * ShowFrameOnly is set, only the frame number is shown. The panel starts hidden at zero opacity,
 * and opacity changes are animated with the theme's transition. Theme changes reset both blocks to
 * the theme's default text colour.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Octopus.Colori.Core.Maths;
using OpenTK.Mathematics;
using System;
using System.Reactive.Linq;

namespace Octopus.Colori.UI.Panels
{
    public class Timecode
        : StackPanel
    {
        /// <summary>
        /// Setter only: it colours both parts, but the next theme change resets them to the theme's
        /// default text colour.
        /// </summary>
        public Color4 Foreground
        {
            set
            {
                foreach (var part in Parts)
                {
                    part.Foreground = value.ToAvaloniaBrush();
                }
            }
        }

        public bool ShowFrameOnly { get; set; }

        TextBlock[] Parts { get; set; }

        public Timecode()
        {
            Orientation = Orientation.Horizontal;
            FlowDirection = FlowDirection.LeftToRight;
            // Starts invisible at zero opacity; the opacity transition animates any later change.
            Opacity = 0;
            IsVisible = false;
            VerticalAlignment = VerticalAlignment.Center;
            HorizontalAlignment = HorizontalAlignment.Right;
            Transitions = new()
            {
                new DoubleTransition()
                {
                    Property = OpacityProperty,
                    Duration = App.Instance.Theme.DefaultTransitionDuration,
                    Easing = App.Instance.Theme.DefaultTransitionEasing,
                }
            };

            Parts = new TextBlock[2];
            for (uint i = 0; i < Parts.Length; ++i)
            {
                TextBlock textBlock = new TextBlock()
                {
                    Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
                    FontFamily = Avalonia.Application.Current?.Resources["Open Sans Regular"] as FontFamily,
                    FontSize = 12,
                    Opacity = i == 0 ? 0.4 : 1,
                };

                App.Instance.ThemeChanged += (sender, e) => textBlock.Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush();
                
                Children.Add(textBlock);
                Parts[i] = textBlock;
            }

            Observable.FromEventPattern<AvaloniaPropertyChangedEventArgs>(this, nameof(PropertyChanged))
                .Select(z => z.EventArgs)
                .Subscribe(e =>
                {
                    // Each part has its layout re-run whenever this panel's opacity changes.
                    if (e.Property == OpacityProperty)
                    {
                        foreach (var part in Parts)
                        {
                            part.UpdateLayout();
                        }
                    }
                });
        }

        public void Set(in Core.Maths.Timecode timecode)
        {
            if (ShowFrameOnly)
            {
                Parts[0].Text = string.Empty;
                Parts[1].Text = timecode.Frame.ToString();
            }
            else
            {
                string full = timecode.ToString();
                // Zeros and separators before the first non-zero digit go to the dim part, which
                // can split a field: "00:01:05" gives "00:0" and "1:05".
                int firstNonZero = full.IndexOfAny(new char[] { '1', '2', '3', '4', '5', '6', '7', '8', '9' });

                if (firstNonZero < 0)
                {
                    // When no digit from 1 to 9 appears, the whole text is dimmed and the bright
                    // part is empty.
                    Parts[0].Text = full;
                    Parts[1].Text = string.Empty;
                }
                else
                {
                    Parts[0].Text = full[..firstNonZero];
                    Parts[1].Text = full[firstNonZero..];
                }
            }
        }
    }
}
