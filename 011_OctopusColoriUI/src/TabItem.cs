/*
 * Holds a tab's header text, icon glyph and tooltip, plus an optional icon-fill override. Each
 * setter raises its matching change delegate only when the value actually differs, which TabHeader
 * uses to keep its display in sync.
 */
namespace Octopus.Colori.UI;


using Avalonia.Controls;

using Octopus.Colori;

using System;

public class TabItem : Border {
    private string? header;
    private string? headerIcon;
    private string? toolTip;

    public EventHandler<string>? HeaderChanged;
    public EventHandler<string>? HeaderIconChanged;
    public EventHandler<string>? ToolTipChanged;

    public string? Header {
        get => this.header;
        set {
            if (this.header != value) {
                this.header = value;

                // The null-forgiving operator doesn't change the value, so handlers receive null
                // when the header is cleared.
                this.HeaderChanged?.Invoke(this, this.header!);
            }
        }
    }

    public string? HeaderIcon {
        get => this.headerIcon;
        set {
            if (this.headerIcon != value) {
                this.headerIcon = value;

                this.HeaderIconChanged?.Invoke(this, this.headerIcon!);
            }
        }
    }

    public string? ToolTip {
        get => this.toolTip;
        set {
            if (this.toolTip != value) {
                this.toolTip = value;

                this.ToolTipChanged?.Invoke(this, this.toolTip!);
            }
        }
    }

    /// <summary>
    /// Null leaves the fill to TabHeader, which fills the icon only while the tab is active; a
    /// value pins it.
    /// </summary>
    public bool? HeaderIconFilled { get; set; }
}
