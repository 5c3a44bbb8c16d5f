namespace Octopus.Colori.Core.Share;

public static class Share
{
	/// <summary>
	/// Premiere is the only host probed here; an empty list means none was found.
	/// </summary>
	public static async Task<IReadOnlyCollection<IExternalHost>> EnumerateExternalHosts()
	{
		var hosts = new List<IExternalHost>();

		var production = await Premiere.Find();
		if (production != null) hosts.Add(production);
		
		return hosts;
	}
}
