/*
 * Rounded search box made of an icon, a text box and a clear button. Each text change sets the
 * media tree's filter and shows the clear button only while there is text. The background switches
 * between the normal and active theme brushes as the text box gains and loses focus. The tree is
 * looked up on load, so edits made before then only update the button.
 */
using Avalonia.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Octopus.Colori.UI.Windows;

namespace Octopus.Colori.UI.Panels;

public class MediaSearch : Border
{
    StackPanel Content { get; }

    FontIcon SearchIcon { get; }

    TextBox Text { get; }

    IconButton Cancel { get; }

    /// <summary>
    /// Null until OnLoaded runs, which is why OnTextChanged checks it.
    /// </summary>
    MediaTree Tree { get; set; }

    public MediaSearch() : base()
    {
        CornerRadius = new CornerRadius(6);
        Padding = new Thickness(4, 0);
        Margin = new Thickness(0, 0, 0, 0);
        Background = App.Instance.Theme.TextBoxBackground.ToAvaloniaBrush();

        // Reapplies the inactive text box brush on each theme change.
        App.Instance.ThemeChanged += (s, e) =>
        {
            Background = App.Instance.Theme.TextBoxBackground.ToAvaloniaBrush();
        };

        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 0)
        };

        SearchIcon = new FontIcon { Glyph = FontIcon.GlyphString(FontIconGlyph.Search), FontSize = 15 };
        Text = new CleanTextBox
        {
            MinHeight = 20,
            Height = 20,
            FontSize = 10,
            Width = 150,
            MaxWidth = 150,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Starts invisible and not clickable because the text starts empty.
        Cancel = new IconButton(FontIconGlyph.Close, true, 22) { IconSize = 12, IsHitTestVisible = false, Opacity = 0 };

        Text.GotFocus += OnTextGotFocus;
        Text.LostFocus += OnTextLostFocus;
        Text.TextChanged += OnTextChanged;

        // Emptying the text also runs OnTextChanged, which clears the tree filter.
        Cancel.Click += (s, e) =>
        {
            Text.Text = string.Empty;
            Cancel.IsHitTestVisible = false;
            Cancel.Opacity = 0;
        };
        // Focus goes straight back to the text box, so the button never keeps keyboard focus.
        Cancel.GotFocus += OnCancelGotFocus;

        Content.Children.Add(SearchIcon);
        Content.Children.Add(Text);
        Content.Children.Add(Cancel);

        Child = Content;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        var window = TopLevel.GetTopLevel(this) as ProjectWindow;

        Tree = window.MediaPanelTree;
    }

    void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Null and empty both count as empty; the filter gets the text as it stands, empty
        // included.
        var isEmpty = string.IsNullOrEmpty(Text.Text);

        Cancel.Opacity = isEmpty ? 0 : 1;
        Cancel.IsHitTestVisible = !isEmpty;

        if (Tree != null)
        {
            Tree.Filter = Text.Text;
        }
    }

    void OnCancelGotFocus(object sender, GotFocusEventArgs e)
    {
        Text.Focus();
    }

    void OnTextLostFocus(object sender, RoutedEventArgs e)
    {
        // Focus loss restores the normal theme background.
        Background = App.Instance.Theme.TextBoxBackground.ToAvaloniaBrush();
    }

    void OnTextGotFocus(object sender, GotFocusEventArgs e)
    {
        // Focus gain shows the active background until the text box loses focus.
        Background = App.Instance.Theme.TextBoxActiveBackground.ToAvaloniaBrush();
    }
}
