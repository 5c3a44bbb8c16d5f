/*
 * A horizontal HSV colour picker that pairs a 160 by 160 hue and saturation picker with a vertical
 * value slider. SelectedColor is the shared state. Setting it converts the colour to HSV, moves
 * the slider, and, unless locked, also moves the hue/saturation picker and recolours the top of
 * the slider track. A change to either control rebuilds the colour from the current hue,
 * saturation and value, stores it and raises ColorPicked.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI;

public class HsvPicker : StackPanel, IColorPicker
{
    private HueSaturationPicker HueSaturationPicker { get; }
    private Slider ValueSlider { get; }

    /// <summary>
    /// True only while the slider handler runs. A colour rebuilt from HSV does not always convert
    /// back to the same hue and saturation; at value 0, for example, every hue gives black. The
    /// lock keeps the picker where the user left it.
    /// </summary>
    private bool LockHueSaturation { get; set; }

    private Color4? selectedColor;
    public Color4? SelectedColor
    {
        get => selectedColor;
        set
        {
            // Equal values are skipped. A null value is stored but leaves both controls as they
            // were.
            if (selectedColor != value)
            {
                selectedColor = value;

                if (selectedColor != null)
                {
                    var hsv = Color4.ToHsv(selectedColor.Value);
                    ValueSlider.Value = hsv.Z;

                    if (!LockHueSaturation)
                    {
                        HueSaturationPicker.Hue = hsv.X;
                        HueSaturationPicker.Saturation = hsv.Y;

                        // The track's top colour is the current hue and saturation at full value.
                        // The bottom stays black, so the track shows every value for that hue.
                        var valueGradient  = Color4.FromHsv(new Vector4(hsv.X, hsv.Y, 1.0f, 1.0f));

                        ValueSlider.MaximumValueColor = valueGradient;
                        ValueSlider.UpdateTrackBackground();
                    }
                }
            }
        }
    }

    public event EventHandler<Color4>? ColorPicked;

    public HsvPicker(Color4? initialColor = null)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 4;

        HueSaturationPicker = new HueSaturationPicker
        {
            Width = 160,
            Height = 160
        };

        Children.Add(HueSaturationPicker);

        ValueSlider = new Slider(Orientation.Vertical, SliderStyle.Handle)
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Height = 150,
            Minimum = 0.0,
            Maximum = 1.0,
            Margin = new Avalonia.Thickness(0, 0, -6, 0),
            MaximumValueColor = new Color4(255, 255, 255, 255),
            MinimumValueColor = new Color4(0, 0, 0, 255),
        };

        Children.Add(ValueSlider);

        HueSaturationPicker.HueSaturationChanged += (s, e) =>
        {
            var valueGradient = Color4.FromHsv(new Vector4((float)HueSaturationPicker.Hue, (float)HueSaturationPicker.Saturation, 1.0f, 1.0f));
            ValueSlider.MaximumValueColor = valueGradient;
            ValueSlider.UpdateTrackBackground();
            SelectedColor = Color4.FromHsv(new Vector4((float)HueSaturationPicker.Hue, (float)HueSaturationPicker.Saturation, (float)ValueSlider.Value, 1.0f));
            // SelectedColor has just been set to a non-null colour, so the null-forgiving access
            // holds.
            ColorPicked?.Invoke(this, SelectedColor!.Value);
        };

        ValueSlider.ValueChanged += (s, e) =>
        {
            LockHueSaturation = true;
            SelectedColor = Color4.FromHsv(new Vector4((float)HueSaturationPicker.Hue, (float)HueSaturationPicker.Saturation, (float)ValueSlider.Value, 1.0f));
            LockHueSaturation = false;
            ColorPicked?.Invoke(this, SelectedColor!.Value);
        };

        // Assigned last, because the setter writes into both child controls. A null initial colour
        // leaves the slider on its default white-to-black track.
        SelectedColor = initialColor;
    }
}
