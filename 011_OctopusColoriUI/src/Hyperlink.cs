using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI
{
    /// <summary>A link button</summary>
    public class Hyperlink : TextBlock
    {
        private bool alwaysUnderline = false;
        private bool monochrome = false;

        /// <summary>
        /// Determines if the hyperlink should always be underlined (<c>true</c>), or only when hovering over it (<c>false</c>)
        /// </summary>
        public bool AlwaysUnderline {
            get => alwaysUnderline;
            set
            {
                alwaysUnderline = value;
                TextDecorations = alwaysUnderline ? Avalonia.Media.TextDecorations.Underline : null;
            }
        }

        /// <summary>
        /// Determines if the hyperlink should be monochrome (<c>true</c>), or the accent color (<c>false</c>)
        /// </summary>
        public bool Monochrome {
            get => monochrome;
            set
            {
                monochrome = value;
                UpdateForegroundColor();
            }
        }

        /// <summary>OnClick action</summary>
        public Action<Hyperlink> OnClick { get; set; }

        /// <summary>OnClick asynchronous action</summary>
        public Func<Hyperlink, Task> OnClickAsync { get; set; }

        /// <summary> Context menu provider </summary>
        private Func<Hyperlink, ContextMenu> MenuProvider { get; set; }

        /// <summary> Constructor, supplying a synchronous on click action </summary>
        /// <param name="content">Hyperlink content</param>
        /// <param name="onClick">Synchronous on click action</param>
        /// <param name="menuProvider">Context menu provider</param>
        public Hyperlink(string content, Action<Hyperlink> onClick = null, Func<Hyperlink, ContextMenu> menuProvider = null) : this(content, menuProvider)
        {
            OnClick = onClick;
        }

        /// <summary> Constructor, supplying an asynchronous on click action </summary>
        /// <param name="content">Hyperlink content</param>
        /// <param name="onClickAsync">Asynchronous on click action</param>
        /// <param name="menuProvider">Context menu provider</param>
        public Hyperlink(string content, Func<Hyperlink, Task> onClickAsync, Func<Hyperlink, ContextMenu> menuProvider = null) : this(content, menuProvider)
        {
            OnClickAsync = onClickAsync;
        }

        /// <summary> Private base constructor </summary>
        /// <param name="content">Hyperlink content</param>
        /// <param name="menuProvider">Context menu provider</param>
        private Hyperlink(string content, Func<Hyperlink, ContextMenu> menuProvider = null)
        {
            MenuProvider = menuProvider;
            Text = content;
            Cursor = new Cursor(StandardCursorType.Hand);
            FontSize = 11d;
            FontWeight = FontWeight.SemiBold;
            Padding = new Thickness(0d, 7d);
            // Colour is set once here and again on every theme change; the handler is never
            // removed, keeping the link alive as long as the application.
            UpdateForegroundColor();
            App.Instance.ThemeChanged += (s, e) => UpdateForegroundColor();
            PointerEntered += (s, e) =>
            {
                // With a permanent underline, hover is shown by fading the colour to 75% alpha
                // instead of adding an underline.
                if (AlwaysUnderline)
                {
                    UpdateForegroundColor(0.75f);
                }
                else
                {
                    TextDecorations = Avalonia.Media.TextDecorations.Underline;
                }
            };
            PointerExited += (s, e) =>
            {
                if (AlwaysUnderline)
                {
                    UpdateForegroundColor();
                }
                else
                {
                    TextDecorations = null;
                }
            };
            ContextRequested += OnContextRequested;
            // The tooltip follows the text, so changing Text later updates it too.
            Bind(ToolTip.TipProperty, this.GetObservable(TextProperty));
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                // The asynchronous action wins when both are set, and its task is not awaited, so
                // its exceptions are not observed here.
                if (OnClickAsync != null)
                {
                    OnClickAsync(this);
                }
                else
                {
                    OnClick?.Invoke(this);
                }
                // Only left presses are marked handled; other buttons pass through so the context
                // menu request can still occur.
                e.Handled = true;
            }
        }

        private void UpdateForegroundColor(float opacity = 1f)
        {
            Color4 color = Monochrome ? App.Instance.Theme.DefaultTextColor : App.Instance.Theme.Hyperlink;
            // Opacity scales the theme colour's own alpha, e.g. alpha 0.8 at 0.75 gives 0.6.
            Foreground = color.WithAlpha(color.A * opacity).ToAvaloniaBrush();
        }

        private void OnContextRequested(object sender, ContextRequestedEventArgs e)
        {
            var ctxMenu = MenuProvider?.Invoke(this);
            if (ctxMenu != null)
            {
                ctxMenu.Open(this);
                // The event is marked handled only when a menu exists, so without one the request
                // can bubble to parents.
                e.Handled = true;
            }
        }

    }
}
