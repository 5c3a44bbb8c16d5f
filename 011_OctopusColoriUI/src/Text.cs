/*
 * Measures the natural single-line size of a TextBlock's text by laying it out with its font
 * family, style, weight and size.
 */
namespace Octopus.Colori.UI;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

using Avalonia.Layout;
using Avalonia.Utilities;
using DotNext.Collections.Generic;

public static class Text {
    public static Size Measure(this TextBlock textBlock) {
        // No wrapping and unbounded width and height give the full extent of one line; null text
        // is measured as empty, and the stretch is always Normal.
        var textLayout = new TextLayout(
            text: textBlock.Text ?? "",
            typeface: new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, FontStretch.Normal),
            fontSize: textBlock.FontSize,
            foreground: textBlock.Foreground,
            textAlignment: TextAlignment.Left,
            textWrapping: TextWrapping.NoWrap,
            textTrimming: null,
            textDecorations: null,
            flowDirection: FlowDirection.LeftToRight,
            maxWidth: double.PositiveInfinity,
            maxHeight: double.PositiveInfinity,
            lineHeight: double.NaN,
            letterSpacing: 0d,
            maxLines: 0,
            textStyleOverrides: default
        );

        return new Size(textLayout.Width, textLayout.Height);
    }
}
