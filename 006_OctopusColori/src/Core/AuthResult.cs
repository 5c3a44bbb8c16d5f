/*
 * Holds the outcome of an authentication request: the tokens on success, or an error code with its
 * description.
 */
namespace Octopus.Colori.Core;

public class AuthResult
{
	public required string AccessToken { get; init; }
	public string? IdentityToken { get; init; }
	public string? Error { get; init; }
	public string? ErrorDescription { get; init; }

	public bool IsError => !string.IsNullOrEmpty(Error);
}
