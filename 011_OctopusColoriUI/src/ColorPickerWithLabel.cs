/*
 * Pairs a fixed-width text label with a ColorPicker in one row. The label brightens to the strong
 * text color while the pointer is over the picker and follows theme changes. The whole row is
 * dimmed to the theme's disabled opacity whenever it is not effectively enabled.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Octopus.Colori.UI.Windows;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI;

public class ColorPickerWithLabel : DockPanel
{
    public string Title { get; private set; }

    public ColorPicker Picker { get; private set; }

    private TextBlock Label { get; set; }

    public ColorPickerWithLabel(ColorPickerSource target, ColorPickerStyle style, string title)
    {
        Title = title;

        VerticalAlignment = VerticalAlignment.Center;

        // Setting Width, MinWidth and MaxWidth all to 68 pins the label, so pickers in stacked
        // rows start at the same offset.
        Label = new TextBlock()
        {
            Margin = new Avalonia.Thickness(0, 0, 0, -1),
            Padding = new Avalonia.Thickness(0),
            Text = title,
            FontSize = 10,
            Width = 68,
            MaxWidth = 68,
            MinWidth = 68,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush()
        };

        App.Instance.ThemeChanged += (s, theme) =>
        {
            Label.Foreground = theme.DefaultTextColor.ToAvaloniaBrush();
        };

        Children.Add(Label);
        SetDock(Label, Dock.Left);

        Picker = new ColorPicker(target, style)
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Avalonia.Thickness(-24, 0, 0, -4)
        };

        Children.Add(Picker);
        SetDock(Picker, Dock.Right);

        Picker.PointerEntered += (s, e) =>
        {
            Label.Foreground = App.Instance.Theme.StrongTextColor.ToAvaloniaBrush();
        };

        Picker.PointerExited += (s, e) =>
        {
            Label.Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush();
        };

        PropertyChanged += (s, e) =>
        {
            // Reacting to IsEffectivelyEnabled rather than IsEnabled also dims the row when a
            // parent control is disabled.
            if (e.Property == InputElement.IsEffectivelyEnabledProperty)
            {
                Opacity = IsEffectivelyEnabled ? 1 : App.Instance.Theme.DisabledOpacity;
            }
        };
    }
}
