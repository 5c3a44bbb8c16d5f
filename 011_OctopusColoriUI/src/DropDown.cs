/*
 * Shows a selected value as trimmed text next to a drop-down icon and opens a context menu at the
 * pointer when pressed. The menu is built anew on each press by the provider passed to the
 * constructor. The provider receives this control and may return null to open nothing.
 * UseErrorStyle switches the text between the error and strong text colors, and hovering moves the
 * icon's background highlight onto the whole control.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Octopus.Colori.Core;
using System;

namespace Octopus.Colori.UI;

public class DropDown : Border
{
    private bool useErrorStyle;

    public TextBlock Value { get; private set; }

    public bool UseErrorStyle
    {
        get => useErrorStyle;
        set
        {
            useErrorStyle = value;
            // The color is applied immediately, and the ThemeChanged handler reapplies it, so the
            // choice survives theme switches.
            Value.Foreground = value ? App.Instance.Theme.DefaultErrorTextColor.ToAvaloniaBrush() : App.Instance.Theme.StrongTextColor.ToAvaloniaBrush();
        }
    }

    private DockPanel Content { get; set; }

    private FontIcon Icon { get; set; }

    private Func<DropDown, ContextMenu> MenuProvider { get; set; }

    public DropDown(Func<DropDown, ContextMenu> menuProvider)
    {
        CornerRadius = new Avalonia.CornerRadius(5);
        Padding = new Avalonia.Thickness(0, 1.5, 0, 0);
        MenuProvider = menuProvider;

        Value = new TextBlock()
        {
            Foreground = UseErrorStyle ? App.Instance.Theme.DefaultErrorTextColor.ToAvaloniaBrush() : App.Instance.Theme.StrongTextColor.ToAvaloniaBrush(),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.DemiBold,
            FontSize = 11,
            Margin = new Avalonia.Thickness(0, 1, 0, 0),
            Padding = new Avalonia.Thickness(8, 2, 4, 2),
            TextTrimming = TextTrimming.PrefixCharacterEllipsis
        };

        Value.PropertyChanged += (s, e) =>
        {
            // The text can be trimmed, so the tooltip carries the full current text.
            if (e.Property == TextBlock.TextProperty)
            {
                ToolTip.SetTip(Value, Value.Text);
            }
        };

        App.Instance.ThemeChanged += (s, theme) =>
        {
            Value.Foreground = useErrorStyle ? App.Instance.Theme.DefaultErrorTextColor.ToAvaloniaBrush() : theme.StrongTextColor.ToAvaloniaBrush();
        };

        Icon = new FontIcon(FontIconGlyph.DropDown, true)
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 15,
            Padding = new Avalonia.Thickness(0, 1, 0, 0),
            Margin = new Avalonia.Thickness(0, 0, 1.5, 1.5),
            Background = App.Instance.Theme.DropDownIconColor.ToAvaloniaBrush(),
            CornerRadius = new Avalonia.CornerRadius(4)
        };

        Content = new DockPanel()
        {
            Background = Brushes.Transparent
        };

        Content.Children.Add(Icon);
        Content.Children.Add(Value);
        DockPanel.SetDock(Icon, Dock.Right);
        DockPanel.SetDock(Value, Dock.Left);

        Child = Content;
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        Background = App.Instance.Theme.DropDownHoverBackground.ToAvaloniaBrush();
        Icon.Background = Brushes.Transparent;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        Background = Brushes.Transparent;
        Icon.Background = App.Instance.Theme.DropDownIconColor.ToAvaloniaBrush();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        // The provider is called on every press, so each menu can reflect state that changed since
        // the last one.
        ContextMenu menu = MenuProvider.Invoke(this);

        // With no menu, the event is left unhandled and keeps routing to parent controls.
        if (menu == null)
        {
            return;
        }

        menu.Placement = PlacementMode.Pointer;
        menu.Open(this);
        e.Handled = true;
    }
}
