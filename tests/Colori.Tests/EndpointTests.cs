/*
 * Checks each listed Endpoints value's route, and that Path with a segment appends it after a
 * slash, as /account becomes /account/me.
 */
using Octopus.Colori.Server.Api;

namespace Octopus.Colori.Tests;

public class EndpointTests
{
	[Theory]
	[InlineData(Endpoints.GenerativeLanguage, "/generative/language")]
	[InlineData(Endpoints.Account, "/account")]
	[InlineData(Endpoints.CommunityLibrary, "/community/library")]
	[InlineData(Endpoints.Paddle, "/paddle")]
	[InlineData(Endpoints.Information, "/info")]
	public void EveryEndpointHasItsRoute(Endpoints endpoint, string path)
	{
		Assert.Equal(path, endpoint.Path());
		Assert.Equal(path + "/me", endpoint.Path("me"));
	}
}
