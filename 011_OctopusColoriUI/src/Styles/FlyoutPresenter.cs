/*
 * Gives flyout presenters the context menu's border thickness, corner radius, shadow margin and
 * drop shadow, reusing the same theme values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Octopus.Colori.UI.Styles;

/// <summary>
/// Style for <see cref="Avalonia.Controls.FlyoutPresenter"/>.
/// </summary>
public static class FlyoutPresenter
{
    public static void Apply(App app)
    {
        // Every value is read from app.Theme once, so this style keeps the theme present when
        // Apply ran. Unlike the context menu, it sets no background, border brush or horizontal
        // offset.
        var style =
            new Avalonia.Styling.Style(x => x.OfType<Avalonia.Controls.FlyoutPresenter>())
            {
                Setters =
                {
                    new Setter(Border.BorderThicknessProperty, new Avalonia.Thickness(app.Theme.ContextMenuBorderThickness)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(app.Theme.ContextMenuCornerRadius)),
                    new Setter(Layoutable.MarginProperty, app.Theme.MenuShadowMargin),

                    new Setter(Visual.EffectProperty,
                        new DropShadowEffect()
                        {
                            Color = Colors.Black,
                            Opacity = app.Theme.MenuShadowOpacity,
                            BlurRadius = app.Theme.MenuShadowBlurRadius,
                            OffsetX = app.Theme.MenuShadowOffset.X,
                            OffsetY = app.Theme.MenuShadowOffset.Y
                        })
                }
            };

        app.Styles.Add(style);
    }
}
