/*
 * Forms the base panel for one export configuration page. It holds a title, icon and tooltip that
 * raise change events, plus a vertical stack inside a scroll viewer that subclasses fill through
 * Content. Horizontal scrolling is disabled, so children are laid out to the page width and scroll
 * only vertically.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Octopus.Colori.UI.Panels.Export.Configuration;

public class Page : Border
{
    private string title;
    private FontIconGlyph icon;
    private string toolTip;

    /// <summary>
    /// Each of these setters raises its event only when the value actually changes, and passes the
    /// page itself as the argument.
    /// </summary>
    public string ToolTip {
        get => toolTip;
        set {
            if (toolTip != value) {
                toolTip = value;
                ToolTipChanged?.Invoke(this, this);
            }
        }
    }

    public event EventHandler<Page> ToolTipChanged;

    public string Title {
        get => title;
        set {
            if (title != value) {
                title = value;
                TitleChanged?.Invoke(this, this);
            }
        }
    }

    public event EventHandler<Page> TitleChanged;

    public FontIconGlyph Icon
    {
        get => icon;
        set {
            if (icon != value) {
                icon = value;
                IconChanged?.Invoke(this, this);
            }
        }
    }

    public event EventHandler<Page> IconChanged;

    public bool? IconFilled { get; }

    protected StackPanel Content { get; }

    public Page(string title, FontIconGlyph icon, string toolTip = null, bool? iconFilled = null)
    {
        // These are set through the properties, but no handler is attached yet, so the events
        // reach no one.
        Title = title;
        Icon = icon;
        ToolTip = toolTip;
        IconFilled = iconFilled;

        VerticalAlignment = VerticalAlignment.Center;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Padding = new(0, 3);

        // This copies the alignments assigned just above, so those two lines must stay before it.
        Content = new StackPanel() {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment,
            VerticalAlignment = VerticalAlignment,
            Margin = new(10, 0, 10, 0),
        };

        Child = new ScrollViewer() {
            Content = Content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new(0),
            Padding = new(0),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
    }
}
