/*
 * Draws a half-unit-high, rounded, translucent grey bar with 8 units of space above and below
 * unless another margin is given.
 */
using Avalonia;
using Avalonia.Controls;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI.Panels.Export
{
    public class OptionSeparator
        : Border
    {
        public OptionSeparator(Thickness? margin = null)
        {
            Margin = margin ?? new Thickness(0, 8);
            Height = 0.5;
            CornerRadius = new CornerRadius(0.25);
            Background = new Color4((byte)128, (byte)128, (byte)128, (byte)48).ToAvaloniaBrush();
        }
    }
}
