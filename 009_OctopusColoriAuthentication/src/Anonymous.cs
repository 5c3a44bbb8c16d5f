/*
 * Stands in for a user who is not signed in. Every property returns a fixed value: the Explorer
 * subscription, zero credits, and no profile, proxy or language session. Every account-page or
 * community request completes at once with an Unauthorized error and a null Uri. Only Logout does
 * any work, by raising LoggedOut.
 */
using Octopus.Colori.Core;
using Octopus.Colori.Server.Api;
using System;
using System.Threading.Tasks;
using Octopus.Colori.ML.Proxy;
using Octopus.Colori.ML.Language;
using System.Threading;
using Octopus.Colori.Correction.Effects.Library;

namespace Octopus.Colori.Authentication;

public class Anonymous : IUser
{
    public Subscription Subscription => Subscription.Explorer;
    public uint Credits => 0;
    /// <summary>
    /// Evaluated on each read, so the replenish time is always the current moment.
    /// </summary>
    public DateTime CreditsReplenishAt => DateTime.UtcNow;
    
    public IProfile Profile => null;
    public IConnection Proxy => null;
    public ISession GenerativeLanguageSession(string model) => null;

    public event EventHandler<IUser> LoggedOut;
    public event EventHandler<uint> CreditsChanged;
    public Task<Error> Sync() => Task.FromResult(default(Error));
    
    public Task<Result<Uri>> GetManageAccountPage() => Task.FromResult(new Result<Uri>(null, Error.Unauthorized));
    public Task<Result<Uri>> GetUpgradeAccountPage() => Task.FromResult(new Result<Uri>(null, Error.Unauthorized));
    public Task<Result<Uri>> GetCommunityLibraryPage() => Task.FromResult(new Result<Uri>(null, Error.Unauthorized));
    public Task<Result<Uri>> CreateCommunityEffect(IApplication application, Correction.ICustomEffect effect, ControlValueSerialization controlValueSerialization, Action<Progress> onProgress, CancellationToken cancellationToken = default) => Task.FromResult(new Result<Uri>(null, Error.Unauthorized));


    /// <summary>
    /// Both arguments are ignored, and the user passes itself as both the sender and the event
    /// argument.
    /// </summary>
    public Task<bool> Logout(IApplication application, IAuthenticator authenticator)
    {
        LoggedOut?.Invoke(this, this);
        return Task.FromResult(true);
    }
}
