/*
 * Supplies the light theme's values for the UI: colours, sizes, paddings, fonts, menu and shadow
 * metrics, transition timings, and sign-in logo asset URIs. Constructing it switches the Avalonia
 * application to the light variant through the virtual Apply step. Virtual members are the ones a
 * derived theme can replace, while non-virtual ones are shared by every theme built on this class.
 * Several values depend on the operating system and are checked again on each read, and each
 * getter builds a new value.
 */
using Avalonia.Animation.Easings;
using Avalonia.Media;
using Octopus.Colori.Core;
using OpenTK.Mathematics;
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Octopus.Colori.UI.Theme
{
    public class DefaultTheme : ITheme
    {
        /// <summary>
        /// Apply is virtual and called from the constructor, so an override runs before the derived
        /// constructor body and cannot rely on state that body sets. Avalonia.Application.Current
        /// must already exist.
        /// </summary>
        public DefaultTheme() => Apply();

        protected virtual void Apply()
        {
            Avalonia.Application.Current.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
        }

        protected Uri ImageUri(string filename, System.Reflection.Assembly? assembly = null)
        {
            if (assembly == null) {
                assembly = System.Reflection.Assembly.GetEntryAssembly();
            }

            if (assembly == null) {
                return null;
            }

            return new Uri($"avares://{assembly.GetName().Name}/Assets/Images/{filename}");
        }

        /// <summary>
        /// Colours use the byte constructor of Color4, which scales each channel from 0–255 to 0–1,
        /// so an alpha of 128 is about half opacity. Background, by contrast, is a Vector3 already
        /// in the 0 to 1 range.
        /// </summary>
        public virtual Color4 BrandForeground => new Color4(238, 122, 43, 255);
        public virtual Vector3 Background => new Vector3(0.9f, 0.9f, 0.9f);

        public OpenTK.Mathematics.Vector3 FullscreenBackground => new Vector3(0.0f, 0.0f, 0.0f);
        /// <summary>
        /// The Apple and Google logos are virtual so a theme can swap the light artwork. The
        /// Microsoft logo is not overridable.
        /// </summary>
        public virtual Uri ContinueWithAppleLogo => ImageUri("Sign-in/Apple-Light.png");
        public virtual Uri ContinueWithGoogleLogo => ImageUri("Sign-in/Google-Light.png");
        public Uri ContinueWithMicrosoftLogo => ImageUri("Sign-in/Microsoft.png");
        public float DisabledOpacity => 0.4f;
        public virtual Color4 DefaultTextColor => new Color4(32, 32, 32, 255);
        public virtual Color4 DefaultSuccessTextColor => new Color4(16, 112, 32, 255);
        public virtual Color4 DefaultWarningTextColor => new Color4(192, 96, 0, 255);
        public virtual Color4 DefaultErrorTextColor => new Color4(160, 0, 0, 255);
        /// <summary>
        /// Same colour as the default text but with alpha 192, about 75 percent opacity.
        /// </summary>
        public virtual Color4 DefaultDisabledTextColor => new Color4(32, 32, 32, 192);
        public virtual Color4 ProgressBarTextColor => new Color4(255, 255, 255, 255);
        public virtual Color4 StrongBackground => new Color4(240, 240, 240, 255);
        public virtual Color4 StrongTextColor => new Color4(0, 0, 0, 255);
        /// <summary>
        /// Chosen per platform: Segoe UI on Windows, Helvetica Neue on macOS, Inter elsewhere.
        /// </summary>
        public string DefaultFont => OperatingSystem.IsWindows() ? "Segoe UI" : OperatingSystem.IsMacOS() ? "Helvetica Neue" : "Inter";
        public virtual Color4 DialogBackground => new Color4(224, 224, 224, 255);
        public Color4 DialogPositiveButtonText => new Color4(255, 255, 255, 255);
        public virtual Color4 DialogNegativeButtonBackground => new Color4(250, 210, 209, 255);
        public virtual Color4 DialogNegativeButtonText => new Color4(235, 79, 73, 255);
        public virtual Color4 CreditsBackground => new Color4(128, 128, 128, 32);
        public virtual Color4 ZeroCreditsBackground => new Color4(250, 210, 209, 128);
        public virtual Color4 ZeroCreditsText => new Color4(208, 57, 42, 255);
        public float DefaultPanelGroupHeight => 220;
        public float DefaultPanelWidth => 660;
        public float PanelWidthMax => 850;
        /// <summary>
        /// The single-argument Vector4 constructor sets all four components, giving 10 units on
        /// every side.
        /// </summary>
        public OpenTK.Mathematics.Vector4 PanelContentPadding => new Vector4(10.0f);
        public float PanelHeaderHeight => 28;

        public OpenTK.Mathematics.Vector4 PanelHeaderMargin => new Vector4(12.0f, 8.0f, 12.0f, 0.0f);

        public float PanelTileSize => 64;
        public OpenTK.Mathematics.Vector4 PanelFooterMargin => new Vector4(10.0f, 0.0f, 10.0f, 10.0f);
        public float PanelFooterHeight => 23;
        public virtual Color4 PanelLabel => new Color4(0, 0, 0, 255);
        public virtual Color4 PanelFullscreenBackground => new Color4(255, 255, 255, 160);
        public virtual Color4 PanelBackground => new Color4(255, 255, 255, 128);
        public virtual Color4 PanelContentBackground => new Color4(0, 0, 0, 8);
        public virtual Color4 PanelHoverBackground => new Color4(192, 192, 192, 128);
        public virtual Color4 PanelSidebarBackground => new Color4(240, 240, 240, 128);
        public float PanelBlur => 20;
        public virtual Color4 ScrollbarThumb => new Color4(96, 96, 96, 128);
        public virtual Color4 ScrollbarThumbHover => new Color4(96, 96, 96, 255);
        public virtual Color4 PlaybackControlsColor => new Color4(0, 0, 0, 255);
        public virtual Color4 SeekBarBackgroundColor => new Color4(0, 0, 0, 64);
        public virtual Color4 SliderBackgroundColor => new Color4(0, 0, 0, 96);
        public virtual Color4 SliderHandleColor => new Color4(192, 192, 192, 255);
        public virtual Color4 SliderHandleStrokeColor => new Color4(96, 96, 96, 128);
        public virtual Color4 SliderMinimumBackground => new Color4(0, 0, 0, 96);
        public virtual Color4 SliderMaximumBackground => new Color4(128, 128, 128, 96);
        public virtual Color4 SliderTickColor => new Color4(0, 0, 0, 96);
        public virtual Color4 DropDownIconColor => new Color4(128, 128, 128, 64);
        public virtual Color4 DropDownHoverBackground => new Color4(255, 255, 255, 96);
        /// <summary>
        /// Hover enlarges by 20 percent and press shrinks by 10 percent.
        /// </summary>
        public float ButtonHoverScale => 1.2f;
        public float ButtonPressedScale => 0.9f;
        /// <summary>
        /// Panels animate over 350 ms, default transitions over 250 ms and fast ones over 150 ms.
        /// The easings given are cubic ease-out.
        /// </summary>
        public TimeSpan PanelTransitionDuration => TimeSpan.FromMilliseconds(350);
        public Easing PanelTransitionEasing => new CubicEaseOut();
        public TimeSpan FastTransitionDuration => TimeSpan.FromMilliseconds(150);
        public TimeSpan DefaultTransitionDuration => TimeSpan.FromMilliseconds(250);
        public Easing DefaultTransitionEasing => new CubicEaseOut();
        public virtual Color4 TextBoxBackground => new Color4(0, 0, 0, 16);
        public virtual Color4 TextBoxActiveBackground => new Color4(255, 255, 255, 160);
        public virtual Color4 TextBoxDisabledBackground => new Color4(64, 64, 64, 64);

        public float ContextMenuBorderThickness => OperatingSystem.IsWindows() ? 0.5f : 1.0f;
        /// <summary>
        /// Returns null off macOS, so consumers must handle the nullable colour.
        /// MenuBackgroundColor follows the same pattern.
        /// </summary>
        public Color4? ContextMenuBorderColor => OperatingSystem.IsMacOS() ? new Color4(128, 128, 128, 128) : null;
        public Color4 MenuSeparatorColor => OperatingSystem.IsWindows() ? new Color4(128, 128, 128, 32) : new Color4(128, 128, 128, 64);
        public virtual Color4? MenuBackgroundColor => OperatingSystem.IsMacOS() ? new Color4(235, 235, 235, 255) : null;
        public float MenuSeparatorThickness => OperatingSystem.IsWindows() ? 0.5f : 1.0f;
        public OpenTK.Mathematics.Vector2 MenuSeparatorMargin => OperatingSystem.IsWindows() ? new Vector2(0, 4) : new Vector2(12, 3);
        public float ContextMenuCornerRadius => OperatingSystem.IsWindows() ? 8 : 12;
        public Vector2 MenuItemPadding => OperatingSystem.IsWindows() ? new Vector2(8, 4) : new Vector2(7, 4);
        public float MenuItemCornerRadius => OperatingSystem.IsWindows() ? 4 : 7;
        public Vector2 MenuShadowOffset => OperatingSystem.IsWindows() ? new Vector2(0, 8) : new Vector2(0, 4);
        public float MenuShadowOpacity => OperatingSystem.IsWindows() ? 0.1f : 0.3f;
        public float MenuShadowBlurRadius => OperatingSystem.IsWindows() ? 16 : 28;
        /// <summary>
        /// Reserves room around the menu for a shadow blurred by radius r and shifted by offset o,
        /// clamping each side at zero. On Windows (r 16, o (0, 8)) left and right come to 16 and
        /// bottom to 24. On macOS (r 28, o (0, 4)) left and right come to 28 and bottom to 32.
        /// </summary>
        public Avalonia.Thickness MenuShadowMargin {
            get {
                float r = this.MenuShadowBlurRadius;
                var o = this.MenuShadowOffset;
                bool isWindows = true;
                return new Avalonia.Thickness(
                    Math.Max(0, r - o.X),
                    isWindows ? 0 : Math.Max(0, r - o.Y),
                    Math.Max(0, r + o.X),
                    Math.Max(0, r + o.Y));
            }
        }

        public Vector2 MenuItemMargin => OperatingSystem.IsMacOS() ? new Vector2(5, 1) : new Vector2(4, 0);

        public virtual Color4 TabBackground => new Color4(0, 0, 0, 8);
        public virtual Color4 ActiveTabBackground => new Color4(0, 0, 0, 32);
        public virtual Color4 SelectedTabBackground => new Color4(0, 0, 0, 24);
        public virtual Color4 DragTabBackground => new Color4(160, 160, 160, 255);
        public virtual Color4 DefaultButtonColor => new Color4(0, 0, 0, 255);
        public virtual Color4 SwitchOnColor => new Color4(16, 112, 32, 255);
        public virtual Color4 SwitchOffColor => new Color4(96, 96, 96, 255);
        public virtual Color4 ScopesBackground => new Color4(0, 0, 0, 192);
        public Color4 ScopesLabelColor => new Color4(255, 255, 255, 128);
        public virtual Color4 Hyperlink => new Color4(0, 90, 160, 255);
        public virtual Color4 ColorSwatchShadow => new Color4(0, 0, 0, 32);
        /// <summary>
        /// Swatches enlarge by 60 percent on hover.
        /// </summary>
        public float ColorSwatchHoverScale => 1.6f;
    }
}
