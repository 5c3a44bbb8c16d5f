/*
 * Edits a colour with three 0 to 255 sliders for red, green and blue. Moving a slider rebuilds
 * SelectedColor from all three sliders and raises ColorPicked. Setting SelectedColor from code
 * updates the sliders with their handlers detached, so no ColorPicked is raised. Each change
 * repaints every track to show the current colour with that channel at 0 and at 1.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI;

public class RgbPicker : StackPanel, IColorPicker
{
    private Color4? selectedColor;

    public Color4? SelectedColor
    {
        get => selectedColor;
        set
        {
            if (value != selectedColor)
            {
                selectedColor = value;

                // Tracks update before the slider values. A null colour leaves both the sliders
                // and the tracks as they were.
                OnColorChanged();

                if (selectedColor.HasValue)
                {
                    // Detaching stops the writes below from re-entering OnSliderValueChanged.
                    // Otherwise it would rebuild the colour from partly updated sliders and raise
                    // ColorPicked.
                    RedSlider.Slider.ValueChanged -= OnSliderValueChanged;
                    GreenSlider.Slider.ValueChanged -= OnSliderValueChanged;
                    BlueSlider.Slider.ValueChanged -= OnSliderValueChanged;

                    // Channels are stored as fractions, so 0.5 becomes 127.5 on the slider.
                    RedSlider.Slider.Value = selectedColor.Value.R * 255;
                    GreenSlider.Slider.Value = selectedColor.Value.G * 255;
                    BlueSlider.Slider.Value = selectedColor.Value.B * 255;

                    RedSlider.Slider.ValueChanged += OnSliderValueChanged;
                    GreenSlider.Slider.ValueChanged += OnSliderValueChanged;
                    BlueSlider.Slider.ValueChanged += OnSliderValueChanged;
                }
            }
        }
    }

    private SliderWithLabel RedSlider { get; }
    private SliderWithLabel GreenSlider { get; }
    private SliderWithLabel BlueSlider { get; }

    public event EventHandler<Color4>? ColorPicked;

    public RgbPicker(Color4? initialColor = null)
    {
        Orientation = Orientation.Vertical;

        var createSlider = (string label) =>
        {
            var slider = new SliderWithLabel(Orientation.Horizontal, SliderStyle.Handle, label)
            {
                Label =
                {
                    MinWidth = 15,
                    Width = 15,
                },

                Slider =
                {
                    Maximum = 255,
                    Margin = new Thickness(9, 0, 0, 0)
                },

                Margin = new Thickness(0, 0, 0, -4)
            };

            Children.Add(slider);

            return slider;
        };

        RedSlider = createSlider("R");
        GreenSlider = createSlider("G");
        BlueSlider = createSlider("B");

        // Handlers are attached before the initial colour is applied. The setter detaches them
        // during its writes, so construction raises no ColorPicked.
        RedSlider.Slider.ValueChanged += OnSliderValueChanged;
        GreenSlider.Slider.ValueChanged += OnSliderValueChanged;
        BlueSlider.Slider.ValueChanged += OnSliderValueChanged;

        SelectedColor = initialColor;
    }

    private void OnSliderValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        // Alpha is always rebuilt as 1, so any alpha in a colour set from code is dropped on the
        // next slider move.
        SelectedColor = new Color4
        (
            (float)RedSlider.Slider.Value / 255f,
            (float)GreenSlider.Slider.Value / 255f,
            (float)BlueSlider.Slider.Value / 255f,
            1
        );

        OnColorChanged();

        // SelectedColor was just given a non-null colour, so the null-forgiving cast holds.
        ColorPicked?.Invoke(this, (Color4)SelectedColor!);
    }

    private void OnColorChanged()
    {
        if (SelectedColor.HasValue)
        {
            // For colour (0.2, 0.5, 0.8), the red track runs from (0, 0.5, 0.8) to (1, 0.5, 0.8),
            // previewing what moving that slider alone gives.
            RedSlider.Slider.MinimumValueColor = new Color4(0, SelectedColor.Value.G, SelectedColor.Value.B, 1);
            GreenSlider.Slider.MinimumValueColor = new Color4(SelectedColor.Value.R, 0, SelectedColor.Value.B, 1);
            BlueSlider.Slider.MinimumValueColor = new Color4(SelectedColor.Value.R, SelectedColor.Value.G, 0, 1);

            RedSlider.Slider.MaximumValueColor = new Color4(1, SelectedColor.Value.G, SelectedColor.Value.B, 1);
            GreenSlider.Slider.MaximumValueColor = new Color4(SelectedColor.Value.R, 1, SelectedColor.Value.B, 1);
            BlueSlider.Slider.MaximumValueColor = new Color4(SelectedColor.Value.R, SelectedColor.Value.G, 1, 1);

            RedSlider.Slider.UpdateTrackBackground();
            GreenSlider.Slider.UpdateTrackBackground();
            BlueSlider.Slider.UpdateTrackBackground();
        }
    }
}
