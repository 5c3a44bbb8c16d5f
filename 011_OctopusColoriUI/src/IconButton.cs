/*
 * Shows one font-icon glyph inside a transparent Button and animates its scale on hover and press.
 * The size, fill, color and glyph properties all forward to one private FontIcon built in the
 * constructor. The pointer overrides set that icon's RenderTransform, and a transition animates
 * between the scales. A static constructor registers a disabled style once for the type.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI
{
    /// <summary>
    /// Button built to display and use Font Icon unicode glyphs.
    /// </summary>
    public class IconButton : Button
    {
        /// <summary>
        /// Font Size of Icon in Points.
        /// </summary>
        public double IconSize
        {
            get => FontIcon.FontSize;
            set => FontIcon.FontSize = value;
        }

        /// <summary>
        /// Gets or Sets if Icon is Filled or Outlined.
        /// </summary>
        public bool Filled
        {
            get => FontIcon.Filled;
            set => FontIcon.Filled = value;
        }

        public Color4 IconColor
        {
            get => new Color4(0, 0, 0, 0);
            // Color4 is packed into an ARGB integer and reinterpreted as uint for
            // Color.FromUInt32, which reads the same ARGB layout.
            set => FontIcon.Foreground = new SolidColorBrush(Color.FromUInt32((uint)value.ToArgb()));
        }

        /// <summary>
        /// Gets or sets the Font Icon Glyph through Font Icon Code Enum.
        /// </summary>
        public FontIconGlyph Icon
        {
            // The setter stores the glyph as the enum value's name, so the getter parses that name
            // back into a FontIconGlyph.
            get => FontIcon.GlyphFromString(FontIcon.Glyph);
            set => FontIcon.Glyph = value.ToString();
        }

        /// <summary>
        /// Gets or sets the Font Icon Glyph through Font Icon Name String.
        /// </summary>
        public string IconName
        {
            get => FontIcon.GlyphString(Icon);
            set => Icon = FontIcon.GlyphFromString(value);
        }

        /// <summary>
        /// The Font Icon that is displayed in this button.
        /// </summary>
        private FontIcon FontIcon { get; set; }

        /// <summary>
        /// Default Button Icon is None
        /// </summary>
        public IconButton() : this(FontIconGlyph.None) { }

        public IconButton(FontIconGlyph icon, bool filled = true, double size = 22)
        {
            // Lets the icon draw past the button's edges when it is scaled up on hover.
            ClipToBounds = false;
            Background = Brushes.Transparent;

            FontIcon = new FontIcon(filled)
            {
                Glyph = icon.ToString(),
                FontSize = size,
                Foreground = App.Instance.Theme.DefaultButtonColor.ToAvaloniaBrush(),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            Content = FontIcon;

            // Animates every RenderTransform change made by the pointer overrides below, using the
            // theme's duration and easing.
            FontIcon.Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = RenderTransformProperty,
                    Duration = App.Instance.Theme.DefaultTransitionDuration,
                    Easing = App.Instance.Theme.DefaultTransitionEasing
                }
            };

            // On every theme change the icon goes back to the theme's button color, replacing any
            // color set through IconColor.
            App.Instance.ThemeChanged += (s, e) => FontIcon.Foreground = App.Instance.Theme.DefaultButtonColor.ToAvaloniaBrush();

        }

        /// <summary>
        /// Runs once for the type before its first use. If Application.Current is null at that
        /// moment, the 0.25-opacity disabled style is never registered.
        /// </summary>
        static IconButton()
        {
            var disabledStyle = new Style(x => x.OfType<IconButton>().Class(":disabled"))
            {
                Setters = {new Setter(OpacityProperty, 0.25)}
            };
            Application.Current?.Styles.Add(disabledStyle);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space is kept from the base Button's key handling, and all other keys pass through.
            // OnKeyUp uses the same filter, so key down and key up stay matched.
            if (e.Key != Key.Space)
                base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.Key != Key.Space)
                base.OnKeyUp(e);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);

            // Invariant formatting keeps the scale string the same in every culture, for example
            // scale(0.9) rather than scale(0,9).
            FontIcon.RenderTransform = TransformOperations.Parse(FormattableString.Invariant($"scale({App.Instance.Theme.ButtonPressedScale})"));
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);

            // Release returns the icon to scale(1), not to the hover scale, even while the pointer
            // is still over the button.
            FontIcon.RenderTransform = TransformOperations.Parse("scale(1)");
        }

        protected override void OnPointerEntered(PointerEventArgs e)
        {
            base.OnPointerEntered(e);

            FontIcon.RenderTransform = TransformOperations.Parse(FormattableString.Invariant($"scale({App.Instance.Theme.ButtonHoverScale})"));
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);

            FontIcon.RenderTransform = TransformOperations.Parse("scale(1)");
        }
    }
}
