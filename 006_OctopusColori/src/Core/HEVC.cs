/*
 * Maps an ffmpeg profile id back to an HevcProfile by comparing it with each value's Id(). An
 * unmatched id returns false and sets the profile to Main.
 */
namespace Octopus.Colori.Core;

public static class Hevc
{
	public static bool TryParseProfile(string profileId, out HevcProfile profile)
	{
		var profiles = Enum.GetValues<HevcProfile>().Where(p => p.Id() == profileId);

		profile = profiles.Any() ? profiles.First() : HevcProfile.Main;
		
		return profiles.Any();
	}
}
