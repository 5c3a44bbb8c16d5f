/*
 * Makes an MSAL app's user token cache persist across runs by attaching a cache helper that stores
 * it in msal_cache.bin under the given folder. On macOS it is kept in the keychain and on Linux as
 * an unprotected file. Registration blocks until the helper is created.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using System.Runtime.CompilerServices;
using Octopus.Colori.Core;

namespace Octopus.Colori.Authentication;

public static class TokenCacheHelper
{
    private const string CacheFileName = "msal_cache.bin";
    private const string KeyChainServiceName = "com.octopus.colori";
    private const string KeyChainAccountName = "MSALCache";

    public static void Register(IPublicClientApplication app, string cacheDirectory)
    {
        var storageProperties = new StorageCreationPropertiesBuilder(CacheFileName, cacheDirectory).WithMacKeyChain(KeyChainServiceName, KeyChainAccountName).WithLinuxUnprotectedFile().Build();

        var helper = MsalCacheHelper.CreateAsync(storageProperties)
            .GetAwaiter().GetResult();
        helper.RegisterCache(app.UserTokenCache);
    }
}
