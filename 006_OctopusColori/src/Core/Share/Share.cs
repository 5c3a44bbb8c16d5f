/*
 * Collects the external hosts found on this machine; Premiere is the only one probed, and it is
 * added when Find returns an instance.
 */
namespace Octopus.Colori.Core.Share;

public static class Share
{
	public static async Task<IReadOnlyCollection<IExternalHost>> EnumerateExternalHosts()
	{
		var hosts = new List<IExternalHost>();

		var premiere = await Premiere.Find();
		if (premiere != null) hosts.Add(premiere);
		
		return hosts;
	}
}
