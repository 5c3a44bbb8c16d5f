/*
 * Represents a signed-in account on the application's server. Login and Restore get tokens from an
 * IAuthenticator, build a User around a Connection to the server host, and call Sync to load
 * profile, credits, subscription and replenishment time. Each API method first authenticates the
 * Connection, then sends its request and turns a failed HTTP status into an Error through ToError.
 * CreateCommunityEffect downloads preview stills, renders previews for a copy of the effect,
 * writes control values into its metadata and uploads it all. When a factory fails it returns an
 * Anonymous user instead of a User.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Octopus.Colori.Core;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects.Library;
using Octopus.Colori.ML.Language;
using Octopus.Colori.ML.Proxy;
using Octopus.Colori.ML.Proxy.Language;
using Octopus.Colori.Server.Api;
using DotNext.Collections.Generic;
using Microsoft.Identity.Client;

namespace Octopus.Colori.Authentication;

public class User : IUser
{
    #region Properties
    
    private uint credits;
    
    public Subscription Subscription { get; private set; }
    public uint Credits
    {
        get => credits;
        // The event fires before the field is assigned, so a handler reading Credits still sees
        // the old value; the new value comes only in the event argument. Setting the current value
        // again, such as 5 to 5, raises nothing.
        private set
        {
            if (credits != value)
            {
                CreditsChanged?.Invoke(this, value);
                credits = value;
            }
        }
    }

    public DateTime CreditsReplenishAt { get; private set; }
    public event EventHandler<uint>? CreditsChanged;
    public IProfile? Profile { get; }
    public event EventHandler<IUser>? LoggedOut;
    public IConnection Proxy => Connection;

    private string? AccessToken { get; set; }
    private Connection Connection { get; }
    
    /// <summary>
    /// Holds at most one language session, reused across calls for the same model.
    /// </summary>
    private ISession? generativeLanguageSession;

    #endregion
    #region Constructor
    
    /// <summary>
    /// The identity token becomes a new Profile; the access token may be null.
    /// </summary>
    private User(IApplication application, IAuthenticator authenticator, string? accessToken, string identityToken) 
        : this(application, authenticator, accessToken, new Profile(identityToken))
    {}
    
    private User(IApplication application, IAuthenticator authenticator, string? accessToken, Profile profile)
    {
        AccessToken = accessToken;
        Profile = profile;
        // The Connection gets the access token once, here; later changes to AccessToken are not
        // passed to it.
        Connection = new Connection(authenticator, new Uri(application.Hosts.Server), AccessToken);
    }

    #endregion
    #region API
    
    public async Task<Error> Sync()
    {
        if (!await Connection.AuthenticateAsync())
            return Error.InvalidAuthToken;
        
        var httpResponse = await Connection.GetAsync(Endpoints.Account.Path("me"));
        if (!httpResponse.IsSuccessStatusCode)
            return httpResponse.StatusCode.ToError();
        
        var response = await httpResponse.Content.ReadFromJsonAsync<AccountResponse>();
        if (response == null)
            return Error.APIError;
        
        Profile?.Sync(response);
        // A negative credit count is clamped to 0 before the unsigned cast: for -3, Math.Max gives
        // 0, so Credits becomes 0.
        Credits = (uint)Math.Max(response.Credits, 0);
        Subscription = response.Subscription;
        CreditsReplenishAt = response.NextCreditReplenishment;

        return Error.OK;
    }

    public ISession GenerativeLanguageSession(string model)
    {
        // A request for a different model replaces the cached session, and the old one is dropped
        // without disposal here.
        if (generativeLanguageSession == null || generativeLanguageSession.Model != model)
        {
            generativeLanguageSession = new ML.Proxy.Language.Session(Connection, model);
        }

        return generativeLanguageSession;
    }

    public async Task<Result<Uri>> GetManageAccountPage()
    {
        if (!await Connection.AuthenticateAsync())
            return new Result<Uri>(Error.InvalidAuthToken);

        var response = await Connection.PostAsync(Endpoints.Account.Path("manage/link"), null);
        if (response.IsSuccessStatusCode)
        {
            // A missing body, a null Url or an empty string gives APIError. A URL that the Uri
            // constructor cannot parse throws instead of returning an Error.
            var url = (await response.Content.ReadFromJsonAsync<ManageAccountResponse>())?.Url;
            return string.IsNullOrEmpty(url)
                ? new Result<Uri>(Error.APIError)
                : new Result<Uri>(new Uri(url), Error.OK);
        }
        
        return new Result<Uri>(response.StatusCode.ToError());
    }
    
    public async Task<Result<Uri>> GetUpgradeAccountPage()
    {
        if (!await Connection.AuthenticateAsync())
            return new Result<Uri>(Error.InvalidAuthToken);

        var response = await Connection.PostAsync(Endpoints.Account.Path("upgrade/link"), null);
        if (response.IsSuccessStatusCode)
        {
            var url = (await response.Content.ReadFromJsonAsync<UpgradeAccountResponse>())?.Url;
            return string.IsNullOrEmpty(url)
                ? new Result<Uri>(Error.APIError)
                : new Result<Uri>(new Uri(url), Error.OK);
        }
        
        return new Result<Uri>(response.StatusCode.ToError());
    }
    
    public async Task<Result<Uri>> GetCommunityLibraryPage()
    {
        if (!await Connection.AuthenticateAsync())
            return new Result<Uri>(Error.InvalidAuthToken);

        var response = await Connection.PostAsync(Endpoints.CommunityLibrary.Path("link"), null);
        if (response.IsSuccessStatusCode)
        {
            var url = (await response.Content.ReadFromJsonAsync<CommunityLibraryResponse>())?.Url;
            return string.IsNullOrEmpty(url)
                ? new Result<Uri>(Error.APIError)
                : new Result<Uri>(new Uri(url), Error.OK);
        }
        
        return new Result<Uri>(response.StatusCode.ToError());
    }

    public async Task<Result<Uri>> CreateCommunityEffect(IApplication application,
        ICustomEffect effect,
        ControlValueSerialization controlValueSerialization,
        Action<Progress>? onProgress,
        CancellationToken cancellationToken = default)
    {
        onProgress?.Invoke(new Progress("Preparing effect...", 0.05f));
        
        // The effect is cloned so that the metadata edits below change only the copy, never the
        // caller's effect.
        effect = (ICustomEffect)effect.Clone();
        // Only a PromptEffect with a Source can be published. Anything else fails with APIError
        // before any authentication or network call.
        if (effect.Source == null || effect is not PromptEffect promptEffect)
            return new Result<Uri>(Error.APIError);

        if (!await Connection.AuthenticateAsync())
            return new Result<Uri>(Error.InvalidAuthToken);

        var response = await Connection.GetAsync(Endpoints.CommunityLibrary.Path("stills"), cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            onProgress?.Invoke(new Progress("Generating previews...", 0.1f));
            
            var previewImageList = await response.Content.ReadFromJsonAsync<List<string>>();
            if (previewImageList == null || previewImageList.Count <= 0)
                return new Result<Uri>(Error.APIError);
            
            // Each still path from the server is resolved against the connection's base address.
            var previewImageUris = previewImageList.Select(p => new Uri(Connection.BaseAddress!, p)).ToList();
            var progress = 0f;
            // This local async iterator downloads each still lazily, as GenerateEffectPreviews
            // pulls items. A still whose download returns null is skipped but still counted toward
            // progress.
            async IAsyncEnumerable<Tuple<Uri, string>> PreviewImageItems()
            {
                foreach (var uri in previewImageUris)
                {
                    var cached = await Connection.CachedDownload(application, uri);
                    if (cached != null)
                        yield return Tuple.Create(cached, Path.GetFileName(uri.LocalPath));

                    // Progress moves from 0.1 to 0.6 over the stills. With 4 stills, after the
                    // second one progress is 0.5, so the reported value is 0.1 + 0.5 × 0.5 = 0.35.
                    // The update runs only when the consumer asks for the next item after a yield.
                    progress += 1f / previewImageList.Count;
                    onProgress?.Invoke(new Progress(0.1f + (progress * 0.5f)));
                }
            }
            
            var previews = await application.License.Correction.GenerateEffectPreviews(
                application.License,
                effect,
                PreviewImageItems(),
                cancellationToken);
            // The finally disposes every generated preview whether the upload succeeds, fails or
            // throws.
            try
            {
                var source = effect.Source.Value;
                // A serialization value not listed here leaves the metadata as it is. All writes
                // both the initials and the defaults.
                switch (controlValueSerialization)
                {
                    case ControlValueSerialization.SerializeControlInitials:
                        source.ModifyMetadataControlInitials(effect.Controls);
                        break;
                    case ControlValueSerialization.SerializeControlDefaults:
                        source.ModifyMetadataControlDefaults(effect.Controls);
                        break;
                    case ControlValueSerialization.All:
                        source.ModifyMetadataControlInitials(effect.Controls);
                        source.ModifyMetadataControlDefaults(effect.Controls);
                        break;
                }

                onProgress?.Invoke(new Progress("Synchronising effect...", 0.7f));
                
                var request = new NewCommunityEffectRequest(effect.Name, source.Source, source.Metadata, promptEffect.Prompt);
                // The previews go up as files under the "previews" field name, with the JSON
                // request in the same call. The response variable is reassigned, so the final
                // status mapping sees the upload's status.
                response = await Connection.PostFilesAsync(Endpoints.CommunityLibrary.Path("new"),
                    previews, 
                    "previews", 
                    JsonSerializer.Serialize(request),
                    cancellationToken);

                onProgress?.Invoke(new Progress(0.95f));
            }
            finally
            {
                previews?.ForEach(p => p.Value.Dispose());
            }
            
            if (response.IsSuccessStatusCode)
            {
                // After a successful upload, an empty or missing Url still counts as APIError.
                var url = (await response.Content.ReadFromJsonAsync<NewCommunityEffectResponse>())?.Url;
                if (!string.IsNullOrEmpty(url))
                {
                    onProgress?.Invoke(new Progress(1f));
                    return new Result<Uri>(new Uri(url), Error.OK);
                }
                
                return new Result<Uri>(Error.APIError);
            }
        }
        
        // Reached when fetching the stills list or the upload failed; its status code is mapped
        // here.
        return new Result<Uri>(response.StatusCode.ToError());
    }

    public async Task<bool> Logout(IApplication application, IAuthenticator authenticator)
    {
        // The stored token is cleared before the authenticator is asked to log out, so it stays
        // cleared even if that logout fails.
        AccessToken = null;
        if (await authenticator.LogoutAsync())
        {
            // LoggedOut is raised only when the authenticator reports success; a failure just
            // returns false.
            LoggedOut?.Invoke(this, this);
            return true;
        }

        return false;
    }

    #endregion
    #region Factory
    
    public static async Task<Result<IUser>> Login(IApplication application, IAuthenticator authenticator, SocialAccount? socialAccount = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await authenticator.LoginAsync(socialAccount, cancellationToken);
            // An authenticator error yields an Anonymous user carrying the authenticator's error
            // description.
            if (result.IsError)
                return new Result<IUser>(new Anonymous(), Error.APIError, result.ErrorDescription);

            var user = new User(application, authenticator, result.AccessToken, result.IdentityToken);
            // The Error that Sync returns is not checked, so a sync that reports failure still
            // returns this user with Error.OK. Only a thrown exception leads to the Anonymous
            // result.
            await user.Sync();

            return new Result<IUser>(user, Error.OK);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Failed to login and sync user: {ex}");
            return new Result<IUser>(new Anonymous(), Error.APIError, ex.Message);
        }
    }

    public static async Task<IUser> Restore(IApplication application, IAuthenticator authenticator)
    {
        try
        {
            var result = await authenticator.RestoreAsync();
            // This pattern also matches a null result, so both a missing restore result and an
            // error fall back to Anonymous.
            if (result is not { IsError: false })
                return new Anonymous();

            var user = new User(application, authenticator, result.AccessToken, result.IdentityToken);
            await user.Sync();
        
            return user;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Failed to restore and sync user: {ex}");
            return new Anonymous();
        }
    }
    
    #endregion
}

internal static class Extensions
{
    /// <summary>
    /// 401 maps to InvalidAuthToken, and every other status to APIError. Callers here pass only
    /// non-success statuses, so success codes never reach this method in practice.
    /// </summary>
    internal static Error ToError(this HttpStatusCode statusCode) =>
        statusCode switch
        {
            HttpStatusCode.Unauthorized => Error.InvalidAuthToken,
            _ => Error.APIError
        };
}
