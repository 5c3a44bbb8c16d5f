/*
 * Holds the service endpoint settings: server, authentication authority, client id, API scope and
 * latest-version URL, each defaulting to empty.
 */
namespace Octopus.Colori.Core;

public class Hosts
{
	public string Server { get; set; } = string.Empty;
	public string AuthAuthority { get; set; } = string.Empty;
	public string AuthClientId { get; set; } = string.Empty;
	public string AuthApiScope { get; set; } = string.Empty;
	public string LatestVersionUrl { get; set; } = string.Empty;
}
