/*
 * A labeled text box: a DockPanel with a title TextBlock docked left and a DefaultTextBox docked
 * right. The label's color follows the theme and brightens while the pointer is over the text box.
 * The whole control fades to the theme's disabled opacity while it is effectively disabled.
 */
namespace Octopus.Colori.UI;

using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

using Octopus.Colori;

public class TextBoxWithLabel : DockPanel {
    public string           Title   { get; private set; }
    public DefaultTextBox   TextBox { get; private set; }

    private TextBlock Label { get; set; }

    public TextBoxWithLabel(string title, string? initialValue = null) {
        this.Title = title;

        this.MinWidth = 200d;
        this.VerticalAlignment = VerticalAlignment.Center;

        // MaxWidth limits how much room the title takes, and the 24-pixel right margin spaces it
        // from the text box.
        this.Label = new TextBlock {
            Margin = new Thickness(0d, 0d, 24d, -2.5),
            Text = title,
            FontSize = 10d,
            MaxWidth = 128d,
            MinWidth = 32d,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
        };

        App.Instance.ThemeChanged += (s, theme) => {
            this.Label.Foreground = theme.DefaultTextColor.ToAvaloniaBrush();
        };

        this.Children.Add(this.Label);
        DockPanel.SetDock(this.Label, Dock.Left);

        this.TextBox = new DefaultTextBox() {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0d, 0d, 1d, 0d)
        };
        
        // Without an initial value the text box keeps its own default content.
        if (initialValue is not null) { this.TextBox.Content.Text = initialValue; }

        this.Children.Add(this.TextBox);
        DockPanel.SetDock(this.TextBox, Dock.Right);

        // Hovering the text box switches the label to the strong text color, and leaving restores
        // the default color.
        this.TextBox.PointerEntered += (s, e) => {
            this.Label.Foreground = App.Instance.Theme.StrongTextColor.ToAvaloniaBrush();
        };

        this.TextBox.PointerExited += (s, e) => {
            this.Label.Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush();
        };

        // IsEffectivelyEnabled also changes when an ancestor is disabled, so this catches both
        // direct and inherited disabling.
        this.PropertyChanged += (s, e) => {
            if (e.Property == IsEffectivelyEnabledProperty) {
                this.Opacity = this.IsEffectivelyEnabled ? 1f : App.Instance.Theme.DisabledOpacity;
            }
        };
    }
}
