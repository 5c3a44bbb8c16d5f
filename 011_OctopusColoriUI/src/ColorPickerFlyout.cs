/*
 * Hosts a color chooser that opens on a small palette and can expand into a mixer of HSV and RGB
 * pickers. Every sub-picker reports through OnColorPicked, which copies the color into the other
 * pickers and raises ColorPicked; a pick from the palette also hides the flyout. The content sits
 * in a Viewbox whose width and height are animated. It is sized from the measured child on opening
 * and when the mixer is swapped in, and it is reset to the palette at zero size on closing.
 */
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Octopus.Colori.UI.Commands;
using OpenTK.Mathematics;
using System;

namespace Octopus.Colori.UI;

public class ColorPickerFlyout : Flyout, IColorPicker
{
    private Color4? selectedColor;

    public event EventHandler<Color4>? ColorPicked;

    public event EventHandler? MixerActivated;

    public Color4? SelectedColor
    {
        get => selectedColor;
        set
        {
            if (selectedColor != value)
            {
                selectedColor = value;

                // Handlers are detached while the new color is pushed down, so any ColorPicked a
                // sub-picker raises in response cannot loop back into OnColorPicked.
                Hsv.ColorPicked -= OnColorPicked;
                Rgb.ColorPicked -= OnColorPicked;
                Palette.ColorPicked -= OnColorPicked;

                Hsv.SelectedColor = selectedColor;
                Rgb.SelectedColor = selectedColor;
                Palette.SelectedColor = selectedColor;

                Hsv.ColorPicked += OnColorPicked;
                Rgb.ColorPicked += OnColorPicked;
                Palette.ColorPicked += OnColorPicked;
            }
        }
    }

    private StackPanel Mixer { get; }

    private StackPanel Swatches { get; }

    private Viewbox ContentViewBox { get; }

    private IColorPicker Palette { get; }

    private IColorPicker Hsv { get; }

    private IColorPicker Rgb { get; }

    public ColorPickerFlyout(Color4? initialSelectedColor = null)
    {
        selectedColor = initialSelectedColor;

        Mixer = new StackPanel()
        {
            Orientation = Orientation.Vertical,
            Spacing = 10,
            Margin = new Avalonia.Thickness(4, 4, 0, 0)
        };

        // SelectedColor already holds initialSelectedColor here, because the field was set above.
        Hsv = new HsvPicker(SelectedColor);
        Rgb = new RgbPicker(SelectedColor);

        Mixer.Children.Add((Control)Hsv);
        Mixer.Children.Add((Control)Rgb);
        Hsv.ColorPicked += OnColorPicked;
        Rgb.ColorPicked += OnColorPicked;

        Swatches = new StackPanel()
        {
            Orientation = Orientation.Vertical,
            Spacing = 8
        };

        // Starting at 0x0 with transitions on width and height makes the content animate open when
        // OnOpened assigns the measured size.
        ContentViewBox = new Viewbox()
        {
            Child = Swatches,
            Stretch = Stretch.Uniform,
            Width = 0,
            Height = 0,
            Transitions = new Transitions
            {
                new DoubleTransition { Property = Viewbox.WidthProperty, Duration = App.Instance.Theme.FastTransitionDuration, Easing = App.Instance.Theme.DefaultTransitionEasing },
                new DoubleTransition { Property = Viewbox.HeightProperty, Duration = App.Instance.Theme.FastTransitionDuration, Easing = App.Instance.Theme.DefaultTransitionEasing }
            },
            ClipToBounds = false
        };

        Palette = new PalettePicker(SelectedColor, 10, 12d, 1d);
        Palette.ColorPicked += OnColorPicked;

        Swatches.Children.Add((Control)Palette);
        Swatches.Children.Add(new Button()
        {
            Content = "More...",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Bottom,
            Command = new Lambda(() =>
            {
                // Measuring with infinite space gives the mixer's natural size. Assigning that
                // size animates the Viewbox from the palette's size to the mixer's.
                ContentViewBox.Child = Mixer;
                ContentViewBox.Child.Measure(Avalonia.Size.Infinity);
                var size = ContentViewBox.Child.DesiredSize;
                ContentViewBox.Width = size.Width;
                ContentViewBox.Height = size.Height;
                MixerActivated?.Invoke(this, EventArgs.Empty);
            })
        });

        Content = ContentViewBox;
    }

    protected override void OnOpened()
    {
        base.OnOpened();

        // OnClosed left the Viewbox at 0x0, so setting the child's measured size here makes the
        // transitions grow it into view.
        if (ContentViewBox.Child != null)
        {
            ContentViewBox.Child.Measure(Avalonia.Size.Infinity);
            var size = ContentViewBox.Child.DesiredSize;
            ContentViewBox.Width = size.Width;
            ContentViewBox.Height = size.Height;
        }
    }

    protected override void OnClosed()
    {
        base.OnClosed();

        // Resetting here means each opening starts on the palette, even if the mixer was shown
        // last time.
        ContentViewBox.Child = Swatches;
        ContentViewBox.Width = 0;
        ContentViewBox.Height = 0;

    }

    private void OnColorPicked(object? sender, Color4 color)
    {
        Hsv.ColorPicked -= OnColorPicked;
        Rgb.ColorPicked -= OnColorPicked;
        Palette.ColorPicked -= OnColorPicked;

        // The sender already shows the color, so only the other pickers are updated.
        if (sender != Hsv)
        {
            Hsv.SelectedColor = color;
        }

        if (sender != Rgb)
        {
            Rgb.SelectedColor = color;
        }

        if (sender != Palette)
        {
            Palette.SelectedColor = color;
        }

        Hsv.ColorPicked += OnColorPicked;
        Rgb.ColorPicked += OnColorPicked;
        Palette.ColorPicked += OnColorPicked;

        // The setter stores the color and, when it differs, pushes it to all three pickers again
        // with their handlers detached.
        SelectedColor = color;
        ColorPicked?.Invoke(this, color);

        // Picks from the mixer keep the flyout open for further adjustment. A palette pick closes
        // it, which makes a hosting ColorPicker raise its own ColorPicked.
        if (sender == Palette)
        {
            Hide();
        }
    }
}
