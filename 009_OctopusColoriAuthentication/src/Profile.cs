/*
 * Builds a user profile from identity claims, taken either from a ClaimsPrincipal or from the
 * payload of a raw JWT identity token. Both constructors use the same claim fallbacks. Sync later
 * replaces the name and email with the server's account values, while Id and Picture stay as first
 * read.
 */
using Octopus.Colori.Core;
using Octopus.Colori.Server.Api;
using System;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace Octopus.Colori.Authentication;

internal class Profile : IProfile
{
    public string Id { get; }
    public string Name { get; private set; }
    public string Email { get; private set; }
    public Uri Picture { get; }
    /// <summary>
    /// Recomputed on each read, so it follows Name after Sync.
    /// </summary>
    public string Initials => Avatar.Initials(Name);

    public Profile(ClaimsPrincipal claimsPrincipal)
    {
        // Id prefers oid, then the long-form object identifier claim, then sub; if none exists, it
        // stays null.
        Id = claimsPrincipal.FindFirst("oid")?.Value ?? claimsPrincipal.FindFirst("http://schemas.microsoft.com/identity/claims/objectidentifier")?.Value ?? claimsPrincipal.FindFirst("sub")?.Value;
        Name = claimsPrincipal.FindFirst("name")?.Value;
        // Email falls back to preferred_username when no email claim is present.
        Email = claimsPrincipal.FindFirst("email")?.Value ?? claimsPrincipal.FindFirst("preferred_username")?.Value;
        var picture = claimsPrincipal.FindFirst("picture")?.Value;
        if (picture != null)
        {
            // An invalid or relative picture value makes new Uri throw, which fails the whole
            // constructor.
            Picture = new Uri(picture);
        }
    }

    public Profile(string identityToken)
    {
        var handler = new JwtSecurityTokenHandler();
        var token = handler.ReadJwtToken(identityToken);
        var claims = token.Claims.ToList();

        Id = claims.FirstOrDefault(c => c.Type == "oid")?.Value
             ?? claims.FirstOrDefault(c => c.Type == "http://schemas.microsoft.com/identity/claims/objectidentifier")?.Value
             ?? claims.FirstOrDefault(c => c.Type == "sub")?.Value;
        Name = claims.FirstOrDefault(c => c.Type == "name")?.Value;
        Email = claims.FirstOrDefault(c => c.Type == "email")?.Value ?? claims.FirstOrDefault(c => c.Type == "preferred_username")?.Value;
        var picture = claims.FirstOrDefault(c => c.Type == "picture")?.Value;
        if (picture != null)
        {
            Picture = new Uri(picture);
        }
    }
    
    public void Sync(AccountResponse account)
    {
        Name = account.Name;
        Email = account.Email;
    }
}
