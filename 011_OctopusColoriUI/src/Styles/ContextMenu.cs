/*
 * Styles context menus, menu items and separators from the current ITheme, and makes opened
 * submenus look like the top-level menu. Shadow, border thickness, corner radius, margins and
 * fonts are read from the theme when Apply runs. The separator, background and border brushes live
 * in Setter objects that a ThemeChanged handler rewrites in place. On macOS, extra hover styles
 * tint items with the platform accent color. A class handler on SubmenuOpened restyles each opened
 * submenu's popup Border directly, reading whatever theme is current at that moment.
 */
using Octopus.Colori.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using System;
using System.Linq;

namespace Octopus.Colori.UI.Styles;

/// <summary>
/// Style for <see cref="Avalonia.Controls.ContextMenu"/>.
/// </summary>
public static class ContextMenu
{
    public static void Apply(App application)
    {
        ITheme theme = application.Theme;

        // One effect instance is shared by the style; its values are fixed at Apply time and the
        // ThemeChanged handler below does not touch them.
        var dropShadowEffect =
            new DropShadowEffect()
            {
                Color = Colors.Black,
                Opacity = theme.MenuShadowOpacity,
                BlurRadius = theme.MenuShadowBlurRadius,
                OffsetX = theme.MenuShadowOffset.X,
                OffsetY = theme.MenuShadowOffset.Y
            };

        // The margin leaves room for the drop shadow around the menu. Shifting the menu left by
        // the margin's left edge keeps its visible border at the opening point: a left margin of 8
        // gives an offset of -8.
        var contextMenu =
            new Avalonia.Styling.Style(x => x.OfType<Avalonia.Controls.ContextMenu>())
            {
                Setters =
                {
                    new Setter(Border.BorderThicknessProperty, new Avalonia.Thickness(theme.ContextMenuBorderThickness)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(theme.ContextMenuCornerRadius)),
                    new Setter(Layoutable.MarginProperty, theme.MenuShadowMargin),
                    new Setter(Avalonia.Controls.ContextMenu.HorizontalOffsetProperty, -theme.MenuShadowMargin.Left),
                    new Setter(Visual.EffectProperty, dropShadowEffect)
                }
            };

        // Kept in a local so the ThemeChanged handler can swap its brush. It stays null when the
        // theme at Apply time has no menu background, and in that case no later theme can set one
        // through this setter.
        Setter? menuBackgroundColor = null;

        if (theme.MenuBackgroundColor is not null)
        {
            menuBackgroundColor = new Setter(Border.BackgroundProperty, theme.MenuBackgroundColor.Value.ToAvaloniaBrush());
            contextMenu.Setters.Add(menuBackgroundColor);
        }

        Setter? contextMenuBorderColor = null;

        if (theme.ContextMenuBorderColor is not null)
        {
            contextMenuBorderColor = new Setter(Border.BorderBrushProperty, theme.ContextMenuBorderColor.Value.ToAvaloniaBrush());
            contextMenu.Setters.Add(contextMenuBorderColor);
        }

        // Created before the Styles collection so that the Separator style and the ThemeChanged
        // handler share this same Setter instance.
        var separaterBackground = new Setter(TemplatedControl.BackgroundProperty, theme.MenuSeparatorColor.ToAvaloniaBrush());

        // The lambda's theme parameter is the new theme, not the one captured above. Only the
        // three brush setters are refreshed. When the new theme has no background or border color,
        // the previous brush stays in place.
        application.ThemeChanged +=
            (_, theme) =>
            {
                separaterBackground.Value = theme.MenuSeparatorColor.ToAvaloniaBrush();

                if (menuBackgroundColor is not null)
                    if (theme.MenuBackgroundColor is not null)
                        menuBackgroundColor.Value = theme.MenuBackgroundColor.Value.ToAvaloniaBrush();

                if (contextMenuBorderColor is not null)
                    if (theme.ContextMenuBorderColor is not null)
                        contextMenuBorderColor.Value = theme.ContextMenuBorderColor.Value.ToAvaloniaBrush();
            };

        var styles =
            new Avalonia.Styling.Styles
            {
                contextMenu,
                new Avalonia.Styling.Style(x => x.OfType<MenuItem>())
                {
                    Setters =
                    {
                        new Setter(TemplatedControl.FontFamilyProperty, new FontFamily(theme.DefaultFont)),
                        new Setter(TemplatedControl.FontSizeProperty, 13.0),
                        new Setter(TemplatedControl.PaddingProperty, new Avalonia.Thickness(theme.MenuItemPadding.X, theme.MenuItemPadding.Y)),
                        new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(theme.MenuItemCornerRadius)),
                        new Setter(Layoutable.MarginProperty, new Avalonia.Thickness(theme.MenuItemMargin.X, theme.MenuItemMargin.Y))
                    }
                },
                new Avalonia.Styling.Style(x => x.OfType<Separator>())
                {
                    Setters =
                    {
                        new Setter(Layoutable.HeightProperty, (double)theme.MenuSeparatorThickness),
                        new Setter(Layoutable.MarginProperty, new Avalonia.Thickness(theme.MenuSeparatorMargin.X, theme.MenuSeparatorMargin.Y)),
                        separaterBackground
                    }
                }
            };

#pragma warning disable CA1416

        // On macOS, two pointer-over styles are added. The item's PART_LayoutRoot border gets the
        // platform's first accent color at alpha 160 of 255, and the item's content presenter
        // foreground turns white.
        if (OperatingSystem.IsMacOS())
        {
            // Outside a classic desktop lifetime the hover styles are skipped. Inside one,
            // MainWindow and its PlatformSettings must already exist when Apply runs, because the
            // null-forgiving dereferences rely on them.
            if (Application.Current!.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                var platformColor = desktop.MainWindow!.PlatformSettings!.GetColorValues();
                var brushColor = Color.FromArgb(160, platformColor.AccentColor1.R, platformColor.AccentColor1.G, platformColor.AccentColor1.B);

                styles.Add(
                    new Avalonia.Styling.Style(
                        x => x.OfType<MenuItem>()
                             .Class(":pointerover")
                             .Template()
                             .OfType<Border>()
                             .Name("PART_LayoutRoot"))
                    {
                        Setters =
                        {
                            new Setter(Border.BackgroundProperty, new SolidColorBrush(brushColor))
                        }
                    });

                styles.Add(
                    new Avalonia.Styling.Style(
                        x => x.OfType<MenuItem>()
                              .Class(":pointerover")
                              .Template()
                              .OfType<ContentPresenter>())
                    {
                        Setters =
                        {
                            new Setter(TemplatedControl.ForegroundProperty, Brushes.White)
                        }
                    });
            }
        }

#pragma warning restore CA1416

        application.Styles.Add(styles);

        // Registering on MenuBase catches SubmenuOpened from any menu, whether the event arrives
        // directly or by bubbling. Only events whose source is a MenuItem are handled.
        MenuItem.SubmenuOpenedEvent.AddClassHandler<MenuBase>(
            (_, e) =>
            {
                if (e.Source is MenuItem submenu)
                {
                    var theme = application.Theme;
                    // The first Popup among the item's visual descendants is taken as its submenu
                    // popup, and its child is expected to be the Border that gets restyled.
                    var popup = submenu.GetVisualDescendants().OfType<Popup>().FirstOrDefault();
                    var border = popup?.Child as Border;

                    // Clipping is turned off on both the popup and the border so the shadow drawn
                    // outside the border stays visible. The horizontal offset matches the context
                    // menu's shadow compensation.
                    popup!.ClipToBounds = false;
                    popup.HorizontalOffset = -theme.MenuShadowMargin.Left;

                    if (border is not null)
                    {
                        border.ClipToBounds = false;

                        if (theme.MenuBackgroundColor is not null)
                            border.Background = new SolidColorBrush(Color.FromUInt32((uint)theme.MenuBackgroundColor.Value.ToArgb()));

                        if (theme.ContextMenuBorderColor is not null)
                            border.BorderBrush = new SolidColorBrush(Color.FromUInt32((uint)theme.ContextMenuBorderColor.Value.ToArgb()));

                        // These values mirror the context menu setters but use the theme that is
                        // current when the submenu opens.
                        border.BorderThickness = new Avalonia.Thickness(theme.ContextMenuBorderThickness);
                        border.CornerRadius = new CornerRadius(theme.ContextMenuCornerRadius);
                        border.Margin = theme.MenuShadowMargin;

                        border.Effect =
                            new DropShadowEffect
                            {
                                Color = Colors.Black,
                                Opacity = theme.MenuShadowOpacity,
                                BlurRadius = theme.MenuShadowBlurRadius,
                                OffsetX = theme.MenuShadowOffset.X,
                                OffsetY = theme.MenuShadowOffset.Y
                            };
                    }
                }
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }
}
