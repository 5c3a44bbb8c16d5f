using Octopus.Colori.UI;
using Preset = Octopus.Colori.UI.Theme.Preset;

namespace Octopus.Colori.Tests.Program;

/// <summary>
/// The session App saves on exit and reads at the next start, in its Session.json.
/// </summary>
public class SessionTests
{
	[Fact]
	public void SessionIsReadBackAsSaved()
	{
		var path = new Uri(Path.Combine(Directory.CreateTempSubdirectory("colori-session-").FullName, "Session.json"));
		var session = AppSession.Deserialise(path);
		session.Theme = Preset.Dark;
		// A quality the codec page sets by hand.
		session.PublishConfiguration.CustomQuality["crf"] = "18";
		session.Serialise();

		var read = AppSession.Deserialise(path);
		Assert.Equal(Preset.Dark, read.Theme);
		Assert.Equal("18", Assert.Contains("crf", read.PublishConfiguration.CustomQuality));
	}
}
