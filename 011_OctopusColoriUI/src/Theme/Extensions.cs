using Octopus.Colori.Core;
using Avalonia.Platform;
using System;

namespace Octopus.Colori.UI.Theme;

/// <summary>
/// Extension methods for <see cref="Preset"/>.
/// </summary>
public static class Extensions
{
    /// <summary>
    /// Instance an <see cref="ITheme"/> with specified <see cref="Core.Preset"/>.
    /// </summary>
    /// <param name="preset">The theme preset.</param>
    /// <param name="platformSetting">The platform settings.</param>
    /// <exception cref="ArgumentException">The specified value is invalid.</exception>
    public static ITheme Instance(this Preset preset, IPlatformSettings platformSetting)
    {
        // Any preset outside Light, Dark and Auto throws ArgumentException.
        switch (preset)
        {
            case Preset.Light: return new DefaultTheme();
            case Preset.Dark: return new DefaultThemeDark();
            case Preset.Auto:
                // Reads the system colour values at call time; a later change of the system
                // setting does not affect a theme already returned.
                var platformTheme = platformSetting.GetColorValues().ThemeVariant;
                // Every variant that is not Dark, including Light, falls back to the light theme.
                if (platformTheme != Avalonia.Platform.PlatformThemeVariant.Dark)
                    return new DefaultTheme();
                else
                    return new DefaultThemeDark();
            default: throw new ArgumentException("Invalid theme preset");
        }
    }
}
