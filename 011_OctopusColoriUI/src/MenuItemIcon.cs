/*
 * Wraps a FontIcon in a fixed 16×16 Viewbox that scales it uniformly, so every menu icon has the
 * same size whether its glyph comes from an enum value or a code string.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace Octopus.Colori.UI
{
    public class MenuItemIcon : Viewbox
    {
        public MenuItemIcon(FontIconGlyph icon, bool filled = true)
        {
            Width = 16;
            Height = 16;
            Stretch = Stretch.Uniform;
            Child = new FontIcon { Icon = icon, Filled = filled };
        }

        public MenuItemIcon(string code, bool filled = true)
        {
            Width = 16;
            Height = 16;
            Stretch = Stretch.Uniform;
            Child = new FontIcon { Code = code, Filled = filled };
        }

        /// <summary>
        /// Registers the 0.25-opacity disabled style once, and only if an Application exists when
        /// the type is first used.
        /// </summary>
        static MenuItemIcon()
        {
            var disabledStyle = new Style(x => x.OfType<MenuItemIcon>().Class(":disabled"))
            {
                Setters = { new Setter(OpacityProperty, 0.25) }
            };
            Application.Current?.Styles.Add(disabledStyle);
        }
    }
}
