/*
 * Supplies the dark-mode colors, background and sign-in logo paths for the theme, and Apply
 * switches the Avalonia application to its dark variant. Each property builds a new value on every
 * read. Most colors use 0–255 channels with alpha last. The hex comments give only the color
 * channels unless they list an alpha pair.
 */
using Avalonia;
using OpenTK.Mathematics;
using Octopus.Colori.UI.Theme;

namespace Octopus.Colori.UI;

public class DefaultThemeDark : DefaultTheme
{
    public override Color4 BrandForeground => new Color4(255, 128, 40, 255); // #FF8028
    /// <summary>
    /// Picks the dark-named sign-in logo assets so the logos stay visible on the dark backgrounds
    /// below.
    /// </summary>
    public override Uri ContinueWithAppleLogo { get => ImageUri("Sign-in/Apple-Dark.png"); }
    public override Uri ContinueWithGoogleLogo { get => ImageUri("Sign-in/Google-Dark.png"); }

    /// <summary>
    /// Unlike the Color4 values, this uses 0–1 float channels with no alpha. For example, 0.1 × 255
    /// = 25.5, which rounds to 26, or hex 1A.
    /// </summary>
    public override Vector3 Background => new(0.1f, 0.1f, 0.1f); // #1A1A1A

    public override Color4 DialogBackground => new Color4(32, 32, 32, 255); // #202020
    public override Color4 DialogNegativeButtonBackground => new Color4(87, 51, 52, 255); // #573334

    public override Color4 DialogNegativeButtonText => new Color4(208, 57, 42, 255); // #D0392A
    /// <summary>
    /// Uses the same RGB as DialogNegativeButtonBackground, but alpha 128 makes it about half
    /// opaque (128 / 255 ≈ 0.5).
    /// </summary>
    public override Color4 ZeroCreditsBackground => new Color4(87, 51, 52, 128); // #573334
    public override Color4 ZeroCreditsText => new Color4(235, 79, 73, 255); // #EB4F49

    public override Color4 PanelFullscreenBackground => new Color4(32, 32, 32, 128); // #202020
    public override Color4 PanelBackground => new Color4(0, 0, 0, 128); //#000000
    /// <summary>
    /// White at alpha 8 is only about 3% opaque, so it faintly lightens whatever lies beneath it
    /// rather than painting white.
    /// </summary>
    public override Color4 PanelContentBackground => new Color4(255, 255, 255, 8); // #FFFFFF
    public override Color4 PanelHoverBackground => new Color4(64, 64, 64, 128); // #404040
    public override Color4 PanelSidebarBackground => new Color4(32, 32, 32, 128); // #202020

    public override Color4 ScrollbarThumb => new Color4(128, 128, 128, 128); // #808080
    public override Color4 ScrollbarThumbHover => new Color4(128, 128, 128, 255); // #808080

    public override Color4 DefaultTextColor => new Color4(192, 192, 192, 255); // #C0C0C0
    public override Color4 DefaultSuccessTextColor => new Color4(96, 238, 96, 255); // #60EE60
    public override Color4 DefaultErrorTextColor => new Color4(192, 64, 32, 255); // #C04020
    /// <summary>
    /// Has the same RGB as DefaultTextColor, with alpha 192 (about 75%) dimming it. Here the hex
    /// comment includes the alpha pair.
    /// </summary>
    public override Color4 DefaultDisabledTextColor => new Color4(192, 192, 192, 192); // #C0C0C0C0

    public override Color4 ProgressBarTextColor => new Color4(0, 0, 0, 255); // #000000

    public override Color4 StrongBackground => new Color4(0, 0, 0, 255); // #000000
    public override Color4 StrongTextColor => new Color4(255, 255, 255, 255); // #FFFFFF

    public override Color4 PanelLabel => new Color4(255, 255, 255, 255); // #FFFFFF

    public override Color4 PlaybackControlsColor => new Color4(255, 255, 255, 255); // #FFFFFF

    public override Color4 SeekBarBackgroundColor => new Color4(255, 255, 255, 64); // #FFFFFF

    public override Color4 SliderBackgroundColor => new Color4(255, 255, 255, 64); // #FFFFFF
    public override Color4 SliderHandleColor => new Color4(192, 192, 192, 255); // #C0C0C0
    public override Color4 SliderHandleStrokeColor => new Color4(64, 64, 64, 128); // #404040
    public override Color4 SliderMinimumBackground => new Color4(112, 112, 112, 96); // #707070
    public override Color4 SliderMaximumBackground => new Color4(192, 192, 192, 96); // #C0C0C0
    public override Color4 SliderTickColor => new Color4(255, 255, 255, 64); // #FFFFFF

    public override Color4 TextBoxBackground => new Color4(255, 255, 255, 16); // #FFFFFF
    public override Color4 TextBoxActiveBackground => new Color4(0, 0, 0, 160); // #000000
    public override Color4 TextBoxDisabledBackground => new Color4(192, 192, 192, 64); // #C0C0C0
    /// <summary>
    /// Only macOS gets a menu color. On every other system this yields null.
    /// </summary>
    public override Color4? MenuBackgroundColor => OperatingSystem.IsMacOS() ? new Color4(48, 48, 48, 255) : null; // #303030

    public override Color4 TabBackground => new Color4(255, 255, 255, 8); // #FFFFFF
    public override Color4 ActiveTabBackground => new Color4(255, 255, 255, 48); // #FFFFFF
    public override Color4 SelectedTabBackground => new Color4(255, 255, 255, 32); // #FFFFFF
    public override Color4 DragTabBackground => new Color4(128, 128, 128, 255); // #808080

    public override Color4 DefaultButtonColor => new Color4(255, 255, 255, 255); // #FFFFFF

    public override Color4 SwitchOnColor => new Color4(104, 238, 104, 255); // #68EE68
    public override Color4 SwitchOffColor => new Color4(160, 160, 160, 255); // #A0A0A0

    public override Color4 ScopesBackground => new Color4(0, 0, 0, 128); // #000000

    public override Color4 Hyperlink => new Color4(0, 120, 215, 255); // #0078D7

    public override Color4 ColorSwatchShadow => new Color4(0, 0, 0, 96); // #000000

    protected override void Apply()
    {
        // The null-forgiving operator assumes an Avalonia application already exists. Calling
        // Apply before one is running throws.
        Application.Current!.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }
}
