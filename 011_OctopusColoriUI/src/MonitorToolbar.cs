/*
 * Shows a bottom-centered toolbar on a glass border that lays out its tools in a horizontal row.
 * It takes its tint from the current theme and picks up the window's glass capture once loaded.
 * Show and Hide change visibility through opacity and hit testing. In marketing mode they do
 * nothing, and pointer enter and exit fade the bar instead.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Octopus.Colori.Core;
using Octopus.Colori.UI.Windows;

namespace Octopus.Colori.UI;

public class MonitorToolbar : GlassBorder
{
    public bool Hidden { get; private set; }

    /// <summary>
    /// A 128 radius rounds the ends fully for any bar under 256 px tall. False gives the normal 8
    /// px corners.
    /// </summary>
    public bool Round { set => CornerRadius = value ? 128 : 8; }

    private StackPanel Tools { get; set; }

    public MonitorToolbar() : base()
    {
        Round = false;

        Margin = new Thickness(12);
        Padding = new Thickness(3);

        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom;

        // Animates opacity so every Show, Hide and hover change fades instead of snapping.
        Transitions =
        [
            new DoubleTransition()
            {
                Property = OpacityProperty,
                Duration = App.Instance.Theme.DefaultTransitionDuration,
                Easing = App.Instance.Theme.DefaultTransitionEasing
            },
        ];

        Tint = App.Instance.Theme.PanelBackground.ToAvaloniaColor();
        App.Instance.ThemeChanged += (s, e) => Tint = App.Instance.Theme.PanelBackground.ToAvaloniaColor();

        Tools = new StackPanel() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };
        Child = Tools;

        // In marketing mode the bar starts invisible and appears only under the pointer. Hidden
        // stays false throughout.
        if (App.Instance.Session.MarketingMode == true)
        {
            Opacity = 0;
            PointerEntered += this.Show;
            PointerExited += this.Hide;
        }
    }

    public void AddTool(Tool tool)
    {
        Tools.Children.Add(tool);
    }

    public void Show()
    {
        // Hidden starts false, so Show has no effect until Hide has run once.
        if (Hidden == true && !App.Instance.Session.MarketingMode)
        {
            Hidden = false;
            IsHitTestVisible = true;
            Opacity = 1;
        }
    }

    public void Hide()
    {
        if (Hidden == false && !App.Instance.Session.MarketingMode)
        {
            Hidden = true;
            IsHitTestVisible = false;
            Opacity = 0;
        }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // This is null when the hosting top level is not an IProjectWindow.
        GlassCapture = (TopLevel.GetTopLevel(this) as IProjectWindow)?.GlassCapture;
    }

    private void OnThemeChanged(object? sender, ITheme e)
    {
        Tint = App.Instance.Theme.PanelBackground.ToAvaloniaColor();
    }

    private void Show(object? sender, PointerEventArgs e)
    {
        Opacity = 1;
    }

    private void Hide(object? sender, PointerEventArgs e)
    {
        Opacity = 0;
    }
}
