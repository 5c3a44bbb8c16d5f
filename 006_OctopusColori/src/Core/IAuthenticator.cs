/*
 * Handles asynchronous sign-in, sign-out and session restore. Each operation can be cancelled, and
 * login can take an optional social account.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Colori.Core.Share;

namespace Octopus.Colori.Core
{
    public interface IAuthenticator
    {
        Task<AuthResult> LoginAsync(SocialAccount? socialAccount = default, CancellationToken cancellationToken = default);

        Task<bool> LogoutAsync(CancellationToken cancellationToken = default);

        Task<AuthResult> RestoreAsync(CancellationToken cancellationToken = default);
    }
}
