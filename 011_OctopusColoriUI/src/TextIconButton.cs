/*
 * A transparent button whose content is a stack holding a font icon over, or beside, a bold text
 * label. Its public properties forward straight to those two child controls, which are created in
 * the constructor, so the button keeps no separate copy of these values. Hover and press scale the
 * icon by theme factors through an animated transform. The text color follows theme changes, Space
 * never reaches the base key handling, and a style added once dims disabled buttons.
 */
namespace Octopus.Colori.UI;

using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;

/// <summary>
/// A styled button that displays an icon and text.
/// </summary>
public class TextIconButton : Button
{
    public double IconSize
    {
        get => this.Icon.FontSize;
        set => Icon.FontSize = value;
    }

    public double TextSize
    {
        get => Text.FontSize;
        set => Text.FontSize = value;
    }

    public bool Filled
    {
        get => this.Icon.Filled;
        set => this.Icon.Filled = value;
    }

    public string Label
    {
        get => this.Text.Text;
        set => this.Text.Text = value;
    }

    public string IconName
    {
        // Converts between a name string and a glyph value through FontIcon's helpers, in each
        // direction.
        get => FontIcon.GlyphString(this.Icon.Icon);
        set => this.Icon.Icon = FontIcon.GlyphFromString(value);
    }

    public TextIconButton() : this(FontIconGlyph.None, string.Empty) {}

    public TextIconButton(FontIconGlyph icon, string text, bool filled = true, Orientation orientation = Orientation.Vertical)
    {
        this.Background = Brushes.Transparent;

        // Create the icon and text blocks
        this.Icon = new FontIcon(icon, filled) { HorizontalAlignment = HorizontalAlignment.Center };

        // The transition animates each RenderTransform change made below, so hover and press scale
        // smoothly. It uses the theme's duration and easing as read at construction.
        this.Icon.Transitions =
        [
            new TransformOperationsTransition
            {
                Property = RenderTransformProperty,
                Duration = App.Instance.Theme.DefaultTransitionDuration,
                Easing = App.Instance.Theme.DefaultTransitionEasing
            }
        ];

        this.Text = new TextBlock()
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        // Only the text color is refreshed on theme changes; the icon is not touched here.
        App.Instance.ThemeChanged += (s, e) => { Text.Foreground = e.DefaultTextColor.ToAvaloniaBrush(); };

        // Create the stack panel
        this.Content = new StackPanel() { Orientation = orientation };
        if (orientation == Orientation.Horizontal)
        {
            ((StackPanel)Content).Spacing = 5;
            // Side-by-side layout centers both children vertically and spaces them 5 apart;
            // vertical layout uses neither setting.
            Icon.VerticalAlignment = Text.VerticalAlignment = VerticalAlignment.Center;
        }

        // Add the elements to it
        ((StackPanel)Content).Children.Add(Icon);
        ((StackPanel)Content).Children.Add(Text);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Space presses and releases never reach Button's key handling, so Space neither presses
        // nor clicks this button.
        if (e.Key != Key.Space)
            base.OnKeyDown(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        if (e.Key != Key.Space)
            base.OnKeyUp(e);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        // Invariant formatting keeps a decimal point in the text, so a scale of 0.9 is written
        // "scale(0.9)" and not "scale(0,9)" under a culture that uses commas.
        Icon.RenderTransform = TransformOperations.Parse(System.FormattableString.Invariant($"scale({App.Instance.Theme.ButtonPressedScale})"));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        // A release returns the icon to scale 1, not to the hover scale, even while the pointer is
        // still over the button.
        Icon.RenderTransform = TransformOperations.Parse("scale(1)");
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);

        Icon.RenderTransform = TransformOperations.Parse(System.FormattableString.Invariant($"scale({App.Instance.Theme.ButtonHoverScale})"));
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);

        Icon.RenderTransform = TransformOperations.Parse("scale(1)");
    }

    private FontIcon Icon { get; }
    public TextBlock Text { get; }

    static TextIconButton()
    {
        // When buttons are disabled, show them at 25%
        var style = new Style(x => x.OfType<TextIconButton>().Class(":disabled"))
        {
            Setters = { new Setter(OpacityProperty, 0.25) }
        };

        // This runs once, on first use of the type. If no Application exists yet, the disabled
        // style is never added.
        Application.Current?.Styles.Add(style);
    }
}
