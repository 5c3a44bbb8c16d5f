/*
 * Builds a compact color field: a dropper button that asks the hosting project window to sample a
 * color and, for the DropperAndSwatch style, a swatch that opens a ColorPickerFlyout. The stored
 * Value drives the swatch's fill, and both paths write Value before raising events. ColorSelected
 * fires on each pick made inside the open flyout. ColorPicked fires once the flyout closes,
 * carrying the current Value even if nothing changed, and again after each successful dropper
 * sample.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Octopus.Colori.UI.Windows;
using OpenTK.Mathematics;
using System;

namespace Octopus.Colori.UI;

public class ColorPicker : StackPanel
{
    /// <summary>
    /// Backing field for Value; null means no color has been chosen.
    /// </summary>
    private Color4? value;

    public event EventHandler<Color4?>? ColorSelected;

    public event EventHandler<Color4?>? ColorPicked;

    public bool DropperActive { get; set; }

    public Color4? Value
    {
        get => value;
        set
        {
            // The equality check skips rebuilding the swatch brush when the same color is assigned
            // again.
            if (this.value != value)
            {
                this.value = value;

                // Swatch is only created for the DropperAndSwatch style, so with the other style
                // Value is stored but nothing is drawn.
                if (Swatch != null)
                {
                    // A null value shows the swatch as transparent, as it starts.
                    if (Value.HasValue)
                    {
                        Swatch.Background = Value.Value.ToAvaloniaBrush();
                    }
                    else
                    {
                        Swatch.Background = Brushes.Transparent;
                    }
                }
            }
        }
    }

    private IconButton Dropper { get; set; }

    private ColorPickerSource Target { get; set; }

    private Border Swatch { get; set; }

    public ColorPicker(ColorPickerSource target, ColorPickerStyle style)
    {
        Orientation = Orientation.Horizontal;
        Background = Brushes.Transparent;
        Spacing = 10;
        Target = target;

        Dropper = new IconButton(FontIconGlyph.Dropper, true, 22)
        {
            Margin = new Avalonia.Thickness(0, -4, 0, 0)
        };

        Dropper.Click += OnClickDropper;

        if (style == ColorPickerStyle.DropperAndSwatch)
        {
            // The inset shadow is the resting look. The outer shadow replaces it while the flyout
            // shows its mixer, and the Closed handler restores the inset one.
            BoxShadows swatchInnerShadow = new BoxShadows(new BoxShadow()
            {
                IsInset = true,
                OffsetX = 0,
                OffsetY = 0,
                Blur = 10,
                Color = App.Instance.Theme.ColorSwatchShadow.ToAvaloniaColor()
            });

            BoxShadows swatchOuterShadow = new BoxShadows(new BoxShadow()
            {
                OffsetX = 0,
                OffsetY = 0,
                Blur = 6,
                Color = new Avalonia.Media.Color(64, 0, 0, 0)
            });

            Swatch = new Border()
            {
                Width = 38d,
                Height = 20d,
                Background = Brushes.Transparent,
                CornerRadius = new Avalonia.CornerRadius(5),
                Margin = new Avalonia.Thickness(0, -4, 0, 0),
                BorderBrush = App.Instance.Theme.SliderHandleStrokeColor.ToAvaloniaBrush(),
                BorderThickness = new Avalonia.Thickness(1),
                BoxShadow = swatchInnerShadow
            };

            ColorPickerFlyout flyout = new ColorPickerFlyout();

            // When the flyout switches to its mixer, the swatch grows from 38x20 to 58x30 and its
            // top margin moves from -4 to -7. ZIndex 1 lets it draw above its neighbours, and the
            // dropper stays hidden until the flyout closes.
            flyout.MixerActivated += (object? sender, EventArgs args) =>
            {
                Swatch.Margin = new Avalonia.Thickness(0, -7, 0, 0);
                Swatch.ZIndex = 1;
                Swatch.Width = 58d;
                Swatch.Height = 30d;
                Swatch.BoxShadow = swatchOuterShadow;
                Swatch.BorderThickness = new Avalonia.Thickness(0);
                Swatch.CornerRadius = new Avalonia.CornerRadius(8);
                Dropper.IsVisible = false;
            };

            flyout.ColorPicked += (object? sender, Color4 color) =>
            {
                Value = color;
                ColorSelected?.Invoke(this, color);
            };

            // Closing reports the final Value as ColorPicked, then undoes every change made by
            // MixerActivated, so the next opening starts from the small swatch.
            flyout.Closed += (object? sender, EventArgs e) =>
            {
                ColorPicked?.Invoke(this, Value);
                Swatch.BoxShadow = swatchInnerShadow;
                Swatch.Width = 38d;
                Swatch.Height = 20d;
                Swatch.ZIndex = 0;
                Swatch.Margin = new Avalonia.Thickness(0, -4, 0, 0);
                Swatch.BorderThickness = new Avalonia.Thickness(1);
                Swatch.CornerRadius = new Avalonia.CornerRadius(5);
                Dropper.IsVisible = true;
            };

            FlyoutBase.SetAttachedFlyout(Swatch, flyout);

            // The flyout is synced with Value right before it opens, so its pickers show any color
            // set through the dropper or by code since the last opening.
            Swatch.PointerPressed += (object? sender, Avalonia.Input.PointerPressedEventArgs e) =>
            {
                flyout.SelectedColor = Value;
                FlyoutBase.ShowAttachedFlyout(Swatch);
            };

            Children.Add(Swatch);
        }

        Children.Add(Dropper);
    }

    private void OnClickDropper(object? sender, RoutedEventArgs e)
    {
        // The button stays disabled until the window calls the second callback, so a new sample
        // cannot be armed while one is pending.
        Dropper.IsEnabled = false;

        (TopLevel.GetTopLevel(this) as IProjectWindow).ArmColorPicker(Target, (color) =>
        {
            // A null result leaves Value unchanged and raises no event.
            if (!color.HasValue)
            {
                return;
            }

            // Whatever alpha the window returns is replaced with 1, so sampled colors are always
            // opaque.
            color = color.Value.WithAlpha(1f);
            Value = color;
            ColorPicked?.Invoke(this, color);
        },
        () =>
        {
            Dropper.IsEnabled = true;
        });
    }
}
