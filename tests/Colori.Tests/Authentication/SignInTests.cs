using Octopus.Colori.Authentication;
using Octopus.Colori.Core;
using Octopus.Colori.Correction;
using Octopus.Colori.Server.Api;

namespace Octopus.Colori.Tests.Authentication;

/// <summary>
/// Sign-in, account and generation jobs through the sign-in part against the stand-ins; each test
/// signs in its own user on a new installation.
/// </summary>
[Collection("Server stand-ins")]
public class SignInTests(StandIns standIns) : IClassFixture<StandIns>
{
	[Fact]
	public async Task InteractiveSignInReadsTheAccount()
	{
		var (_, _, user) = await standIns.SignIn("ada.lovelace");
		Assert.IsType<User>(user);
		Assert.Equal("Ada Lovelace", user.Profile.Name);
		Assert.Equal("ada.lovelace@example.com", user.Profile.Email);
		// A freshly signed-in user holds exactly the fixture's starting credits, converted to uint
		// to match the Credits type.
		Assert.Equal((uint)StandIns.StartCredits, user.Credits);
		Assert.Equal(Subscription.Free, user.Subscription);
	}

	[Fact]
	public async Task SecondStartRestoresTheUserSilently()
	{
		var (application, _, _) = await standIns.SignIn("grace.hopper");
		// Counts the lines in the browser log before the restart. An unchanged count afterwards
		// shows that Restore reused the stored sign-in without opening the browser again.
		var opened = File.ReadAllLines(standIns.BrowserLog).Length;
		var user = await User.Restore(application, StandIns.Start(application));
		Assert.IsType<User>(user);
		Assert.Equal("grace.hopper@example.com", user.Profile.Email);
		Assert.Equal(opened, File.ReadAllLines(standIns.BrowserLog).Length);
	}

	[Fact]
	public async Task SignOutReturnsToAnonymous()
	{
		var (application, client, user) = await standIns.SignIn("alan.turing");
		var loggedOut = false;
		user.LoggedOut += (_, _) => loggedOut = true;
		// Logout must both report success and raise LoggedOut. Afterwards, a new start restores
		// only an Anonymous user.
		Assert.True(await user.Logout(application, client));
		Assert.True(loggedOut);
		Assert.IsType<Anonymous>(await User.Restore(application, StandIns.Start(application)));
	}

	[Fact]
	public async Task AccountPagesComeBackAsUrls()
	{
		var (_, _, user) = await standIns.SignIn("katherine.johnson");
		using var browser = new HttpClient();
		foreach (var page in new[] { await user.GetManageAccountPage(), await user.GetUpgradeAccountPage(), await user.GetCommunityLibraryPage() })
		{
			Assert.Equal(Error.OK, page.Error);
			Assert.StartsWith(standIns.Hosts.Server, page.Value.ToString());
			(await browser.GetAsync(page.Value)).EnsureSuccessStatusCode();
		}
	}

	[Fact]
	public async Task GenerationStreamsCostsACreditAndEndsWithNoCredits()
	{
		var (_, _, user) = await standIns.SignIn("hedy.lamarr");
		var session = user.GenerativeLanguageSession("gpt-5.3-codex");
		var request = session.CreateRequest();
		request.Prompt = "make it warmer";
		var streamed = new List<string>();
		var response = await request.Post(session, streamed.Add);
		Assert.True(response.Complete);
		// The callback gets the text so far on each step. So there must be more than one call, and
		// the last one must equal the final response text.
		Assert.True(streamed.Count > 1);
		Assert.Equal(response.Text, streamed[^1]);
		Assert.Contains("```code", response.Text);
		Assert.Contains("```metadata", response.Text);
		Assert.Equal(Error.OK, await user.Sync());
		// Sync refreshes the balance from the server, which should show that the single completed
		// generation cost exactly one credit.
		Assert.Equal((uint)StandIns.StartCredits - 1, user.Credits);

		// EffectCache needs no compute context to ask for a prompt's source.
		var cache = new EffectCache(null);
		// The order of these two prompts matters. The second is expected to fail with NoAiCredits
		// only because the first one was accepted after the earlier generation.
		Assert.Equal(Error.None, (await cache.SourceForPrompt(user, null, "black and white", null, null, null)).Error);
		Assert.Equal(Error.NoAiCredits, (await cache.SourceForPrompt(user, null, "sepia", null, null, null)).Error);
	}

	[Fact]
	public async Task AnonymousGenerationIsNotSignedIn()
	{
		var result = await new EffectCache(null).SourceForPrompt(new Anonymous(), null, "make it warmer", null, null, null);
		Assert.Equal(Error.NotSignedIn, result.Error);
	}
}
