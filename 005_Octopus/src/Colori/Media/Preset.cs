/*
 * Maps preset profiles to and from their lowercase string ids.
 */
namespace Octopus.Colori.Media;

internal enum PresetProfile
{
    Slow,
    Fast
}

// Preset extensions
internal static class Preset
{
    /// <summary>
    /// Matches presetId case-sensitively against each profile's Id. With no match, profile is the
    /// default (Slow) and false is returned.
    /// </summary>
    internal static bool TryParse(string presetId, out PresetProfile profile) {
        IEnumerable<PresetProfile> profiles =
            from p in Enum.GetValues<PresetProfile>()
            where p.Id() == presetId
            select p;

        profile = profiles.Any() ? profiles.First() : default;
        return profiles.Any();
    }

    internal static string Id(this PresetProfile profile) {
        return profile switch {
            PresetProfile.Slow => "slow",
            PresetProfile.Fast => "fast",
            _ => throw new Exception("Unknown Preset profile: " + profile)
        };
    }
}
