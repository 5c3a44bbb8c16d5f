/*
 * Shows a toggle-switch icon on a button and keeps a boolean state, raising Toggled with the new
 * value whenever On actually changes, whether it is set directly or through Toggle. The glyph and
 * colour follow the state, and colour changes fade through a brush transition. While the switch is
 * in the visual tree, its colour is refreshed from theme changes.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Octopus.Colori.Core;

#pragma warning disable CA2000 // Dispose objects before losing scope

namespace Octopus.Colori.UI;

public class Switch : Button
{
    public event EventHandler<bool>? Toggled;
    private bool on = false;
    public bool On
    {
        get => on;
        set
        {
            // Assigning the current value does nothing, so Toggled fires only on a real change.
            if (on != value)
            {
                on = value;
                OnToggled();
            }
        }
    }

    public double IconSize
    {
        get => FontIcon.FontSize;
        set => FontIcon.FontSize = value;
    }
    private FontIcon FontIcon { get; set; }

    /// <summary>
    /// Runs once for the type. It adds an application-wide style that draws disabled IconButtons at
    /// a quarter opacity, and adds nothing if there is no current Application.
    /// </summary>
    static Switch()
    {
        var iconButtonDisabledStyle = new Style(x => x.OfType<IconButton>().Class(":disabled"));
        iconButtonDisabledStyle.Setters.Add(new Setter(OpacityProperty, 0.25));
        Application.Current?.Styles.Add(iconButtonDisabledStyle);
    }
    public Switch(bool initialState = false)
    {
        // Writes the field directly, so the initial state raises no Toggled event.
        on = initialState;
        Background = Brushes.Transparent;
        FontIcon = new(on ? FontIconGlyph.Toggle_Switch_On : FontIconGlyph.Toggle_Switch_Off, true)
        {
            Foreground = on ? App.Instance.Theme.SwitchOnColor.ToAvaloniaBrush() : App.Instance.Theme.SwitchOffColor.ToAvaloniaBrush(),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Content = FontIcon;
        // Every later Foreground change on the icon, including the state colour in OnToggled,
        // fades over the theme's transition duration.
        FontIcon.Transitions = [
            new BrushTransition()
            {
                Property = ForegroundProperty,
                Duration = App.Instance.Theme.DefaultTransitionDuration,
                Easing = App.Instance.Theme.DefaultTransitionEasing
            }
        ];
        // Recolours using the new theme argument, because App.Instance.Theme may not be updated
        // when this runs. It listens only while shown, so switches that are gone can be freed.
        EventHandler<ITheme> onThemeChanged = (s, t) =>
        {
            FontIcon.Foreground = On ? t.SwitchOnColor.ToAvaloniaBrush() : t.SwitchOffColor.ToAvaloniaBrush();
        };
        AttachedToVisualTree += (_, _) =>
        {
            // Applies the current theme at once, since theme changes made while the switch was
            // detached were missed.
            onThemeChanged(null, App.Instance.Theme);
            App.Instance.ThemeChanged += onThemeChanged;
        };
        DetachedFromVisualTree += (_, _) => App.Instance.ThemeChanged -= onThemeChanged;
    }

    public void Toggle()
    {
        On = !On;
    }

    /// <summary>
    /// Space is dropped on both press and release, so the Button base never handles it; other keys
    /// keep the base behaviour.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            return;
        }
        else
        {
            base.OnKeyDown(e);
        }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            return;
        }
        else
        {
            base.OnKeyUp(e);
        }
    }

    private void OnToggled()
    {
        FontIcon.Icon = On ? FontIconGlyph.Toggle_Switch_On : FontIconGlyph.Toggle_Switch_Off;
        FontIcon.Foreground = On ? App.Instance.Theme.SwitchOnColor.ToAvaloniaBrush() : App.Instance.Theme.SwitchOffColor.ToAvaloniaBrush();
        // Raised after the glyph and colour are updated, so handlers already see the new visuals.
        Toggled?.Invoke(this, On);
    }
}
