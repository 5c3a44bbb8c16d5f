/*
 * Wraps a CleanTextBox in a rounded border. The border's background switches to the theme's active
 * text box color while the text box has focus and switches back when focus is lost. Callers reach
 * the text box itself through Content.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Octopus.Colori.Core;


namespace Octopus.Colori.UI;

public class DefaultTextBox : Border
{
    public CleanTextBox Content { get; private set; }

    public DefaultTextBox()
    {
        CornerRadius = new Avalonia.CornerRadius(6);
        Background = App.Instance.Theme.TextBoxBackground.ToAvaloniaBrush();
        Margin = new Avalonia.Thickness(0);
        Padding = new Avalonia.Thickness(0);

        // MinHeight 0 lets the small font and the padding alone decide the height.
        Content = new CleanTextBox()
        {
            MinHeight = 0,
            FontSize = 10,
            Padding = new Avalonia.Thickness(10, 5.5, 8, 5),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };

        Content.LostFocus += (s, e) =>
        {
            Background = App.Instance.Theme.TextBoxBackground.ToAvaloniaBrush();
        };

        Content.GotFocus += (s, e) =>
        {
            Background = App.Instance.Theme.TextBoxActiveBackground.ToAvaloniaBrush();
        };

        Child = Content;
    }
}
