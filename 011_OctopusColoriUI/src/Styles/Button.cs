/*
 * Adds a global style that gives Button controls a 4-unit corner radius, font size 13.5 and the
 * theme's default font.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Styling;

namespace Octopus.Colori.UI.Styles;

/// <summary>
/// Style for <see cref="Avalonia.Controls.Button"/>.
/// </summary>
public static class Button
{
    public static void Apply(App app)
    {
        var button =
            new Avalonia.Styling.Style(x => x.OfType<Avalonia.Controls.Button>());

        button.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)));
        button.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 13.5));
        // The font name is read from app.Theme once, here, so a later theme change does not reach
        // this setter.
        button.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, new FontFamily(app.Theme.DefaultFont)));

        app.Styles.Add(button);
    }
}
