using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using System;
using System.Threading.Tasks;

namespace Octopus.Colori.UI
{
    /// <summary>
    /// Contains a Text Block and Hyperlink. The Hyperlink has an on click action attached to it.
    /// </summary>
    public class HyperlinkWithLabel : DockPanel
    {
        public string Title { get; private set; }
        public Hyperlink Hyperlink { get; private set; }
        private TextBlock Label { get; set; }

        /// <summary>
        /// Constructor for creating HyperlinkWithLabel with asynchronous On click event.
        /// </summary>
        /// <param name="title">Title String.</param>
        /// <param name="content">Hyperlink Content.</param>
        /// <param name="onClickAsync">On Click Async Event Handler.</param>
        /// <param name="menuProvider">Optional context menu provider.</param>
        public HyperlinkWithLabel(string title, string content, Func<Hyperlink, Task> onClickAsync, Func<Hyperlink, ContextMenu> menuProvider = null) : this(title, content, menuProvider) => Hyperlink.OnClickAsync = onClickAsync;

        /// <summary>
        /// Constructor for creating HyperlinkWithLabel with synchronous On click event.
        /// </summary>
        /// <param name="title">Title String.</param>
        /// <param name="content">Hyperlink Content.</param>
        /// <param name="onClick">On Click On click Event.</param>
        /// <param name="menuProvider">Optional context menu provider.</param>
        public HyperlinkWithLabel(string title, string content, Action<Hyperlink> onClick, Func<Hyperlink, ContextMenu> menuProvider = null) : this(title, content, menuProvider) => Hyperlink.OnClick = onClick;

        /// <summary>
        /// Both public constructors chain here first, so Hyperlink already exists when their bodies
        /// assign the click handler.
        /// </summary>
        private HyperlinkWithLabel(string title, string content, Func<Hyperlink, ContextMenu> menuProvider = null)
        {
            Title = title;

            //Basic settings for Hyperlink Container Object.
            MinWidth = 200;
            VerticalAlignment = VerticalAlignment.Center;

            Label = new TextBlock
            {
                Margin = new Avalonia.Thickness(0, 0, 24, -2.5),
                Text = title,
                FontSize = 10,
                MaxWidth = 128,
                MinWidth = 32,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush()
            };

            // The handler is never removed, so App.Instance keeps this control reachable for as
            // long as the app lives.
            App.Instance.ThemeChanged += (s, theme) =>
            {
                Label.Foreground = theme.DefaultTextColor.ToAvaloniaBrush();
            };

            Children.Add(Label);
            SetDock(Label, Dock.Left);

            //Hyperlink Setup.
            Hyperlink = new Hyperlink(content, (Func<Hyperlink, Task>)null, menuProvider)
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Avalonia.Thickness(0, 0, 3, 0)
            };

            Children.Add(Hyperlink);
            SetDock(Hyperlink, Dock.Right);

            // Hover on the link alone brightens the title; moving off it restores the current
            // theme's default colour, not a stored one.
            Hyperlink.PointerEntered += (s, e) => Label.Foreground = App.Instance.Theme.StrongTextColor.ToAvaloniaBrush();
            Hyperlink.PointerExited += (s, e) => Label.Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush();

            // Disabling any ancestor also dims this control, because IsEffectivelyEnabled follows
            // the parent chain.
            PropertyChanged += (s, e) =>
            {
                if (e.Property == IsEffectivelyEnabledProperty)
                {
                    Opacity = IsEffectivelyEnabled ? 1f : App.Instance.Theme.DisabledOpacity;
                }
            };
        }
    }
}
