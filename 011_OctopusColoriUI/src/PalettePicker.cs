/*
 * Shows a square grid of swatches, Dimensions on each side: a grey ramp in the first row, then hue
 * columns whose rows run from dark to full brightness and then toward pale tints. At most one
 * swatch is raised as selected. SelectedColor finds the swatch whose brush matches a colour, and
 * SelectedSwatch lowers the old swatch and raises the new one. Hovering raises other swatches only
 * while the pointer is over them, and a press selects the swatch and raises ColorPicked.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI;

class PalettePicker : Grid, IColorPicker
{
    private Color4? selectedColor;
    private Border? selectedSwatch;

    public Color4? SelectedColor
    {
        get => selectedColor;
        set
        {
            // Setting the same value does nothing. Otherwise the first Border child whose solid
            // background matches, compared as an Avalonia colour, becomes selected. With no match
            // or a null value the selection is cleared, but the colour is still stored.
            if (value != selectedColor)
            {
                selectedColor = value;

                if (selectedColor.HasValue)
                {
                    foreach (var child in Children)
                    {
                        if (child is not Border border)
                            continue;
                        if (border.Background is not SolidColorBrush scb)
                            continue;

                        if (selectedColor.Value.ToAvaloniaColor() == scb.Color)
                        {
                            SelectedSwatch = border;

                            return;
                        }
                    }
                }

                SelectedSwatch = null;
            }
        }
    }

    private int Dimensions { get; }

    private double SwatchSize { get; }

    private double SwatchSpacing { get; }

    private Border? SelectedSwatch
    {
        get => selectedSwatch;
        set
        {
            if (value != selectedSwatch)
            {
                if (selectedSwatch is not null)
                {
                    PopSwatch(selectedSwatch);
                }

                selectedSwatch = value;

                if (selectedSwatch is not null)
                {
                    PushSwatch(selectedSwatch);
                }
            }
        }
    }

    private DropShadowEffect DropShadow { get; }

    public event EventHandler<Color4>? ColorPicked;

    public PalettePicker(Color4? initialColor = null, int dimensions = 10, double swatchSize = 12, double swatchSpacing = 1)
    {
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        Dimensions = dimensions;
        SwatchSize = swatchSize;
        SwatchSpacing = swatchSpacing;

        // No swatches exist yet, so this only stores the colour. CreateSwatch selects the matching
        // swatch as each one is built.
        SelectedColor = initialColor;

        DropShadow = new DropShadowEffect
        {
            Color = Avalonia.Media.Colors.Black,
            OffsetX = 1,
            OffsetY = 2,
            BlurRadius = 8,
            Opacity = 0.25
        };

        for (var i = 0; i < Dimensions; i++)
        {
            RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        }

        for (var row = 0; row < Dimensions; row++)
        {
            for (var col = 0; col < Dimensions; col++)
            {
                var color = GetColor(row, col);
                var swatch = CreateSwatch(color);

                SetRow(swatch, row);
                SetColumn(swatch, col);
                Children.Add(swatch);
            }
        }
    }

    private Color4 GetColor(int row, int col)
    {
        if (row == 0)
        {
            // Row 0 runs from white at column 0 to black at the last column. With 10 columns,
            // column 3 has gray 3/9, so each channel is about 0.67.
            var gray = (float)col / (Dimensions - 1);

            return new Color4(1f - gray, 1f - gray, 1f - gray, 1f);
        }
        else
        {
            // Hue divides by Dimensions, not Dimensions - 1, so the last column stops short of
            // wrapping back to the first column's hue.
            var hue = (float)col / Dimensions;

            // t runs from 0 at row 1 to 1 at the last row. With Dimensions 10, row 3 gives t 0.25,
            // which is value 0.625 at full saturation. Row 5 gives t 0.5, the pure colour, and row
            // 9 gives t 1, saturation 0.15 at full value.
            var t = (row - 1) / (double)(Dimensions - 2);
            float saturation;
            float value;

            if (t < 0.5)
            {
                var t2 = (float)(t / 0.5);

                value = 0.25f + t2 * 0.75f;
                saturation = 1.0f;
            }
            else
            {
                var t2 = (float)((t - 0.5) / 0.5);

                value = 1.0f;
                saturation = 1.0f - t2 * 0.85f;
            }

            return Color4.FromHsv(new Vector4(hue, saturation, value, 1f));
        }
    }

    private void PushSwatch(Border swatch)
    {
        // Invariant formatting keeps a decimal point in the scale, whatever the culture, so the
        // string parses. ZIndex and the shadow lift the swatch above its neighbours.
        swatch.RenderTransform = TransformOperations.Parse(FormattableString.Invariant($"scale({App.Instance.Theme.ColorSwatchHoverScale})"));
        swatch.ZIndex = 1;
        swatch.CornerRadius = new CornerRadius(2);
        swatch.Effect = DropShadow;
    }

    /// <summary>
    /// Undoes every property that PushSwatch sets.
    /// </summary>
    private void PopSwatch(Border swatch)
    {
        swatch.RenderTransform = TransformOperations.Parse($"scale(1)");
        swatch.ZIndex = 0;
        swatch.CornerRadius = new CornerRadius(0);
        swatch.Effect = null;
    }

    private Control CreateSwatch(Color4 color)
    {
        var swatch = new Border
        {
            Width = SwatchSize,
            Height = SwatchSize,
            Margin = new Thickness(SwatchSpacing / 2),
            Background = color.ToAvaloniaBrush(),
            BorderBrush = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
            Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    // Only RenderTransform animates, so the scale eases while corners, ZIndex and
                    // shadow switch at once.
                    Property = RenderTransformProperty,
                    Duration = App.Instance.Theme.DefaultTransitionDuration,
                    Easing = App.Instance.Theme.DefaultTransitionEasing
                }
            }
        };

        swatch.PointerEntered += (_, _) =>
        {
            // Hover never raises or lowers the selected swatch, so it stays raised after the
            // pointer leaves.
            if (SelectedSwatch != swatch)
            {
                PushSwatch(swatch);
            }
        };

        swatch.PointerExited += (_, _) =>
        {
            if (SelectedSwatch != swatch)
            {
                PopSwatch(swatch);
            }
        };

        swatch.PointerPressed += (s, e) =>
        {
            // SelectedColor picks the first swatch with this colour, so SelectedSwatch is then set
            // to make sure the pressed swatch is the one raised. ColorPicked fires on every press,
            // even if the colour was already selected.
            SelectedColor = color;
            SelectedSwatch = swatch;

            ColorPicked?.Invoke(this, color);
        };

        // Compares exact Color4 components with the colour stored by the constructor, so an
        // initial colour selects the swatch generated with it.
        if (color == SelectedColor)
        {
            SelectedSwatch = swatch;
        }

        return swatch;
    }
}
