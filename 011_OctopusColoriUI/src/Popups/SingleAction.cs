/*
 * Extends the selectable one-button dialog, keeping the base defaults of no message and an OK
 * button, and fills its message through inlines. An optional bold 19.5pt title comes first,
 * followed by two line breaks, and then the body text at 13.5pt.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using System.Security.Policy;

namespace Octopus.Colori.UI.Popups;

internal class SingleAction : SelectableSingleAction
{
    public SingleAction(string text, string? title = null, double? width = null) : base()
    {
        // Overrides the base width of 300 only when a width is given.
        if (width != null)
            Width = width.Value;
        
        DialogMessage.FontFamily = new FontFamily(App.Instance.Theme.DefaultFont);

        if (title is not null)
        {
            DialogMessage.Inlines?.Add(new Run(title) { FontWeight = FontWeight.Bold, FontSize = 19.5 });
            DialogMessage.Inlines?.Add(new LineBreak());
            DialogMessage.Inlines?.Add(new LineBreak());
        }

        DialogMessage.Inlines?.Add(new Run(text) { Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush()!, FontSize = 13.5 });
        GridButtons.Margin = new Thickness(0, 4, 0, 0);
    }
}
