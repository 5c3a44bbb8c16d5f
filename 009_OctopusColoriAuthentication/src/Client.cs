/*
 * Signs users in and out through an MSAL public client, turning MSAL results into AuthResult
 * values that carry the access and identity tokens. LoginAsync opens the interactive prompt, and
 * RestoreAsync tries the first cached account silently. Both clear every cached account when their
 * attempt fails in certain ways, so a later RestoreAsync finds no account and returns null.
 */
using System;
using Microsoft.Identity.Client;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using Octopus.Colori.Core;

namespace Octopus.Colori.Authentication;

public class Client : IAuthenticator
{
    private IPublicClientApplication App { get; }

    private string[] Scopes { get; }

    public Client(IPublicClientApplication app, string[] scopes)
    {
        App = app;
        Scopes = scopes;
    }

    public async Task<AuthResult> LoginAsync(SocialAccount? socialAccount = null, System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await App.AcquireTokenInteractive(Scopes).ExecuteAsync(cancellationToken);
            return new AuthResult {
                AccessToken = result.AccessToken,
                IdentityToken = result.IdToken
            };
        }
        catch (MsalException ex)
        {
            // A user who closed the prompt keeps their cached accounts; any other MSAL failure
            // removes them all before the error is returned.
            if (ex.ErrorCode != "authentication_canceled")
            {
                var accounts = await App.GetAccountsAsync();
                foreach (var account in accounts)
                {
                    await App.RemoveAsync(account);
                }
            }

            // Failures come back as an AuthResult with an empty token and the MSAL error code
            // rather than as an exception.
            return new AuthResult {
                AccessToken = string.Empty,
                Error = ex.ErrorCode,
                ErrorDescription = ex.Message
            };
        }
    }

    public async Task<bool> LogoutAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var accounts = await App.GetAccountsAsync();
        foreach (var account in accounts)
        {
            await App.RemoveAsync(account);
        }
        
        return true;
    }
    
    public async Task<AuthResult> RestoreAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var accounts = await App.GetAccountsAsync();
        var account = accounts.FirstOrDefault();

        if (account == null)
        {
            // No cached account means there is no session to restore, and null, not an error
            // result, signals this.
            return null;
        }
        
        try
        {
            var result = await App.AcquireTokenSilent(Scopes, account).ExecuteAsync(cancellationToken);
            return new AuthResult {
                AccessToken = result.AccessToken,
                IdentityToken = result.IdToken
            };
        }
        catch (MsalUiRequiredException)
        {
            // When MSAL needs user interaction, the cached accounts are dropped and null is
            // returned; other exceptions from the silent call reach the caller.
            foreach (var a in accounts)
            {
                await App.RemoveAsync(a);
            }

            return null;
        }
    }
}
