/*
 * Builds a one-button message dialog with selectable text: a docked layout puts the button row at
 * the bottom, and a wrapping SelectableTextBlock fills the rest. Clicking the button closes the
 * dialog with EventArgs.Empty as its result.
 */
using AvaloniaDialogs.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Octopus.Colori.Core;
using System;

namespace Octopus.Colori.UI.Popups;

internal class SelectableSingleAction : BaseDialog<EventArgs>
{
    /// <summary>
    /// Typed as TextBlock but holding a SelectableTextBlock; both this and GridButtons are
    /// protected so subclasses can restyle them.
    /// </summary>
    protected TextBlock DialogMessage { get; }
    protected Grid GridButtons { get; }

    public SelectableSingleAction(string? message = null, string buttonText = "OK", HorizontalAlignment horizontalButtonAlignment = HorizontalAlignment.Right, Thickness? buttonMargin = null)
    {
        DataContext = this;
        Width = 300;

        // Falls back to an 8-pixel margin on every side when the caller passes none.
        buttonMargin = buttonMargin ?? new Thickness(8);

        var okButton = new Button
        {
            Name = "DialogButton",
            Content = buttonText,
            Margin = buttonMargin.Value,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        okButton.Click += ButtonClicked;
        okButton.SetValue(Grid.ColumnProperty, 0);

        GridButtons = new Grid
        {
            Name = "PART_GridButtons",
            HorizontalAlignment = horizontalButtonAlignment,
            ColumnDefinitions = new ColumnDefinitions("*")
        };
        GridButtons.Children.Add(okButton);
        // Docked to the bottom and added before the message, so the message, as the last child,
        // fills the remaining space.
        GridButtons.SetValue(DockPanel.DockProperty, Dock.Bottom);

        DialogMessage = new SelectableTextBlock
        {
            Name = "DialogMessage",
            Margin = new Thickness(8),
            TextWrapping = TextWrapping.Wrap,
            Text = message
        };

        var panel = new DockPanel();
        panel.Children.Add(GridButtons);
        panel.Children.Add(DialogMessage);
        Content = panel;
    }

    private void ButtonClicked(object? sender, RoutedEventArgs e)
    {
        Close(EventArgs.Empty);
    }
}
