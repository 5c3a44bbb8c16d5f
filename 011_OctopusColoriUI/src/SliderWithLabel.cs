/*
 * Pairs a slider with a title label and an editable text box that shows the slider's value, laid
 * out side by side or stacked depending on orientation. Slider changes rewrite the box through
 * ValueString. Typing in the box is filtered on each keystroke and applied to the slider only when
 * the box loses focus, which Enter and Escape cause by focusing the slider. In the horizontal
 * form, focus also switches the box between a compact display layout and a wider, centred editing
 * layout. Theme and enabled-state changes restyle the parts.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Octopus.Colori.Core;

namespace Octopus.Colori.UI;

public class SliderWithLabel : DockPanel
{
    /// <summary>
    /// When set, the value is shown truncated to an integer and typed values are rounded before
    /// they reach the slider.
    /// </summary>
    public bool IntegerOnly { get; set; } = false;
    public string? Title { get; private set; }
    public Slider Slider { get; }
    public TextBlock Label { get; }
    private TextBox Value { get; set; }
    /// <summary>
    /// Read from the slider, which is created once in the constructor, so this never changes after
    /// construction.
    /// </summary>
    private Orientation Orientation
    {
        get => Slider.Orientation;
    }

    public SliderWithLabel(Orientation orientation, SliderStyle style, string title, string? toolTip = null)
    {
        Title = title;
        // Each branch must assign Label, Value and Slider, because all three are used after the
        // switch; any orientation outside the two cases throws.
        switch (orientation)
        {
            case Orientation.Horizontal:
                Label = new()
                {
                    Margin = new(0, 0, 0, -1),
                    Padding = new(0),
                    Text = title,
                    FontSize = 10,
                    Width = 64,
                    MaxWidth = 64,
                    MinWidth = 64,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                ToolTip.SetTip(Label, toolTip ?? title);
                Children.Add(Label);
                SetDock(Label, Dock.Left);
                Value = new CleanTextBox() { FontWeight = FontWeight.DemiBold, FontFeatures = [new() { Tag = "tnum", Value = 1 }], IsUndoEnabled = false, MinWidth = 35, MinHeight = 18, MaxWidth = 40, MaxHeight = 24, Margin = new(3, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Right, CornerRadius = new(6), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, FontSize = 10, Foreground = App.Instance.Theme.StrongTextColor.ToAvaloniaBrush(), Background = Brushes.Transparent };
                var valueBorder = new Border()
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Child = Value,
                    Margin = new(-3, 0, 0, 0),
                    MinWidth = 40
                };
                Children.Add(valueBorder);
                SetDock(valueBorder, Dock.Right);
                Slider = new(orientation, style) { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Width = 120, Margin = new(6, 0) };
                // Added last and left undocked, so the DockPanel's last-child fill gives the
                // slider the space between the left-docked label and the right-docked value box.
                Children.Add(Slider);
                break;
            case Orientation.Vertical:
                Label = new()
                {
                    Padding = new(4, 10, 4, 0),
                    Text = title,
                    FontSize = 10,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush()
                };
                Children.Add(Label);
                SetDock(Label, Dock.Bottom);
                Slider = new(orientation, style) { HorizontalAlignment = HorizontalAlignment.Left };
                Children.Add(Slider);
                SetDock(Slider, Dock.Left);
                Value = new CleanTextBox() { FontWeight = FontWeight.DemiBold, FontFeatures = [new() { Tag = "tnum", Value = 1 }], MinWidth = 28, MinHeight = 18, MaxWidth = 28, MaxHeight = 24, Padding = new(), Margin = new(0, 35, 0, 0), VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Left, CornerRadius = new(3), VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left, FontSize = 10, Foreground = App.Instance.Theme.StrongTextColor.ToAvaloniaBrush(), Background = Brushes.Transparent };
                Children.Add(Value);
                SetDock(Value, Dock.Top);
                break;
            default:
                throw new ArgumentException();
        }
        // Shows the slider's starting value before any change events arrive.
        Value.Text = ValueString();
        Slider.PointerEntered += (s, e) => Label.Foreground = App.Instance.Theme.StrongTextColor.ToAvaloniaBrush();
        Slider.PointerExited += (s, e) => Label.Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush();
        // Fires for every change, including the one OnValueLostFocus makes, so the box always ends
        // up showing the slider's formatted value.
        Slider.ValueChanged += (s, e) => Value.Text = ValueString();
        Value.GotFocus += OnValueGotFocus;
        Value.LostFocus += OnValueLostFocus;
        // Tunnel routing runs this before the TextBox inserts the text, so marking the event
        // handled keeps the rejected characters out.
        Value.AddHandler(InputElement.TextInputEvent, (sender, e) =>
        {
            if (e.Text is not null)
            {
                // The whole inserted string is rejected if any character is not a digit, '-' or
                // the culture's decimal separator, which the value is shown and parsed with. This
                // filters each keystroke or paste, but not the text as a whole, so "1-2" can still
                // be typed. Such text is discarded by OnValueLostFocus.
                if (!e.Text.All(c => char.IsDigit(c) || c == '-' || CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator.Contains(c)))
                {
                    e.Handled = true;
                }
            }
        }, RoutingStrategies.Tunnel);
        Value.KeyDown += (sender, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Moving focus away raises LostFocus, and that handler is what parses and applies
                // the typed text.
                Slider.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // The text is restored before focus moves, so the lost-focus handler finds the
                // slider's own text and nothing typed is applied.
                Value.Text = ValueString();
                Slider.Focus();
                e.Handled = true;
            }
        };
        // Targets the template's border part of a focused TextBox. Because the style is added to
        // this box's own Styles, only this box gets the active background while editing.
        var valueBackgroundStyle = new Style((Selector x) => x.OfType<TextBox>().Class(":focus").Template().Name("PART_BorderElement"));
        valueBackgroundStyle.Setters.Add(new Setter(BackgroundProperty, App.Instance.Theme.TextBoxActiveBackground.ToAvaloniaBrush()));
        Value.Styles.Add(valueBackgroundStyle);
        // IsEffectivelyEnabled also turns false when an ancestor is disabled, so the dimming
        // follows a disabled parent as well as this control.
        PropertyChanged += (s, e) =>
        {
            if (e.Property == InputElement.IsEffectivelyEnabledProperty)
            {
                Opacity = IsEffectivelyEnabled ? 1 : App.Instance.Theme.DisabledOpacity;
                Value.FontWeight = IsEffectivelyEnabled ? FontWeight.DemiBold : FontWeight.Regular;
            }
        };
        // Uses the theme passed with the event rather than App.Instance.Theme to pick the new
        // label and value colours.
        App.Instance.ThemeChanged += (s, theme) =>
        {
            Label.Foreground = theme.DefaultTextColor.ToAvaloniaBrush();
            Value.Foreground = theme.StrongTextColor.ToAvaloniaBrush();
        };
    }

    private string ValueString()
    {
        // With IntegerOnly false, 42.37 gives "42.4" and 150.6 gives "151", because N0 is used
        // from magnitude 100 upward. N formats also insert the culture's group separators. With
        // IntegerOnly true, the cast truncates toward zero, so 3.9 and -3.9 show as "3" and "-3".
        return IntegerOnly ? ((int)Slider.Value).ToString() : (Math.Abs(Slider.Value) < 100 ? Slider.Value.ToString("N1") : Slider.Value.ToString("N0"));
    }

    private void OnValueLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Text that fails to parse, or the slider's own rounded text left as it was, leaves the
        // slider unchanged. The box is then rewritten from the slider, so the invalid text is
        // discarded.
        if (Value.Text != ValueString() && double.TryParse(Value.Text, out double val))
        {
            // Math.Round uses banker's rounding by default, so a typed 2.5 becomes 2 and 3.5
            // becomes 4.
            Slider.Value = IntegerOnly ? Math.Round(val) : val;
        }
        Value.Text = ValueString();
        // Restores the horizontal display layout that OnValueGotFocus replaced.
        if (Orientation == Orientation.Horizontal)
        {
            Value.Padding = new(0);
            Value.Margin = new(3, 0, 0, 0);
            Value.HorizontalAlignment = HorizontalAlignment.Left;
            Value.MinWidth = 35;
        }
    }

    private void OnValueGotFocus(object? sender, Avalonia.Input.GotFocusEventArgs e)
    {
        // Gives the box padding and centres it while editing, so the text is easier to select and
        // read.
        if (Orientation == Orientation.Horizontal)
        {
            Value.Padding = new(6, 5, 6, 4);
            Value.HorizontalAlignment = HorizontalAlignment.Center;
            Value.Margin = new(-2, 0, 0, 0);
            Value.MinWidth = 20;
        }
        // Posted to the UI thread so the selection is made after the focus change has been fully
        // processed.
        Avalonia.Threading.Dispatcher.UIThread.Post(Value.SelectAll);
    }
}
