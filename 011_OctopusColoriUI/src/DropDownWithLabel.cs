/*
 * Builds a labelled drop-down row inside a DockPanel, with a small text label docked left and a
 * DropDown docked right. The label takes its colour from the app theme and switches to the strong
 * text colour while the pointer is over the drop-down. The whole row fades to the theme's disabled
 * opacity when it becomes effectively disabled. The drop-down gets its context menu by calling
 * ProvideMenu, which forwards to the optional provider given to the constructor, so subclasses can
 * override it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace Octopus.Colori.UI
{
    /// <summary>
    /// A drop down list with a label beside it
    /// </summary>
    public class DropDownWithLabel : DockPanel
    {
        /// <summary>
        /// Title for the drop down
        /// </summary>
        public string Title { get; private set; }

        /// <summary>The drop down</summary>
        public DropDown DropDown { get; private set; }

        /// <summary>Label's textblock</summary>
        private TextBlock Label { get; set; }

        /// <summary>Menu provider</summary>
        private Func<DropDown, ContextMenu> MenuProvider { get; set; }

        /// <summary>Constructor</summary>
        /// <param name="title">Label for the dropdown</param>
        /// <param name="initialValue">Initial value</param>
        /// <param name="menuProvider">Context menu provider</param>
        /// <param name="toolTip">Optional tooltip</param>
        public DropDownWithLabel(
            string title,
            string initialValue = null,
            Func<DropDown, ContextMenu> menuProvider = null,
            string toolTip = null)
        {
            Title = title;
            Margin = new Thickness(0d, 0d, 0d, 2d);
            MinWidth = 200d;
            MenuProvider = menuProvider;
            VerticalAlignment = VerticalAlignment.Center;

            Label = new TextBlock
            {
                Margin = new Thickness(0d, 0d, 4d, -2.5d),
                Text = title,
                FontSize = 10d,
                MaxWidth = 128d,
                MinWidth = 32d,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
            };
            // The tooltip falls back to the title when toolTip is null.
            ToolTip.SetTip(Label, toolTip ?? title);
            // Every theme switch resets the label to the default text colour, including while the
            // pointer is over the drop-down.
            App.Instance.ThemeChanged += (s, theme) =>
            {
                Label.Foreground = theme.DefaultTextColor.ToAvaloniaBrush();
            };

            // The label is added before the drop-down. DockPanel gives space to children in order,
            // and with its default LastChildFill the drop-down, as the last child, fills what the
            // label leaves.
            Children.Add(Label);
            SetDock(Label, Dock.Left);

            // ProvideMenu is passed as a method group, so an override in a subclass is the one the
            // drop-down calls.
            DropDown = new DropDown(ProvideMenu)
            {
                Margin = new Thickness(0d, 0d, 0d, 0.25d),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // A null initial value leaves the drop-down's text as DropDown itself sets it.
            if (initialValue != null)
            {
                DropDown.Value.Text = initialValue;
            }

            Children.Add(DropDown);
            SetDock(DropDown, Dock.Right);

            // Pointer hover over the drop-down only, not the label, highlights the label.
            DropDown.PointerEntered += (s, e) =>
            {
                Label.Foreground = App.Instance.Theme.StrongTextColor.ToAvaloniaBrush();
            };
            DropDown.PointerExited += (s, e) =>
            {
                Label.Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush();
            };
            PropertyChanged += (s, e) =>
            {
                if (e.Property == InputElement.IsEffectivelyEnabledProperty)
                {
                    // Enabled gives full opacity. Disabled, including through a disabled parent,
                    // uses the theme's DisabledOpacity.
                    Opacity = IsEffectivelyEnabled ? 1.0f : App.Instance.Theme.DisabledOpacity;
                }
            };
        }

        /// <summary>
        /// Provides the context menu for the drop down.
        /// </summary>
        protected virtual ContextMenu ProvideMenu(DropDown dropDown)
        {
            // Returns null when no menu provider was given.
            return MenuProvider?.Invoke(dropDown);
        }
    }
}
