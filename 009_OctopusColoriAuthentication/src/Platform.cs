/*
 * Stores small secrets per user and application. On Windows they are DPAPI-encrypted files under
 * the application's SecureData folder. On macOS they are generic-password items in the default
 * keychain, reached through direct calls into the Security framework. SecureStorage picks the
 * platform at run time and turns any exception into a logged false or null result. MacOSKeychain
 * addresses each item by the application's ProductId as service name and the key as account name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Octopus.Colori.Core;

namespace Octopus.Colori.Authentication;

internal static class MacOSKeychain
{
    private const string SecurityFramework = "/System/Library/Frameworks/Security.framework/Security";

    [DllImport(SecurityFramework, EntryPoint = "SecKeychainAddGenericPassword")]
    private static extern int SecKeychainAddGenericPassword(
        IntPtr keychain,
        uint serviceNameLength,
        string serviceName,
        uint accountNameLength,
        string accountName,
        uint passwordLength,
        byte[] passwordData,
        IntPtr itemRef);

    [DllImport(SecurityFramework, EntryPoint = "SecKeychainFindGenericPassword")]
    private static extern int SecKeychainFindGenericPassword(
        IntPtr keychainOrArray,
        uint serviceNameLength,
        string serviceName,
        uint accountNameLength,
        string accountName,
        out uint passwordLength,
        out IntPtr passwordData,
        ref IntPtr itemRef);

    [DllImport(SecurityFramework, EntryPoint = "SecKeychainItemFreeContent")]
    private static extern int SecKeychainItemFreeContent(IntPtr attrList, IntPtr data);

    [DllImport(SecurityFramework, EntryPoint = "SecKeychainItemDelete")]
    private static extern int SecKeychainItemDelete(IntPtr itemRef);

    [DllImport(SecurityFramework, EntryPoint = "SecKeychainItemModifyAttributesAndData")]
    private static extern int SecKeychainItemModifyAttributesAndData(
        IntPtr itemRef,
        IntPtr attrList,
        uint length,
        byte[] data);

    internal static void Set(IApplication application, string key, string value)
    {
        var data = Encoding.UTF8.GetBytes(value);
        var existingItem = IntPtr.Zero;
        // A zero status means an item already exists, so its data is overwritten in place instead
        // of a second item being added.
        if (SecKeychainFindGenericPassword(
                IntPtr.Zero,
                (uint)application.ProductId.Length,
                application.ProductId,
                (uint)key.Length,
                key,
                out _,
                out var existingData,
                ref existingItem) == 0)
        {
            // The lookup hands back a copy of the old secret, which must be freed even though only
            // the item reference is needed.
            SecKeychainItemFreeContent(IntPtr.Zero, existingData);
            SecKeychainItemModifyAttributesAndData(existingItem, IntPtr.Zero, (uint)data.Length, data);
            return;
        }

        SecKeychainAddGenericPassword(IntPtr.Zero, (uint)application.ProductId.Length, application.ProductId, (uint)key.Length, key, (uint)data.Length, data, IntPtr.Zero);
    }

    internal static string Get(IApplication application, string key)
    {
        var itemRef = IntPtr.Zero;
        if (SecKeychainFindGenericPassword(
                IntPtr.Zero,
                (uint)application.ProductId.Length,
                application.ProductId,
                (uint)key.Length,
                key,
                out var passwordLength,
                out var passwordData,
                ref itemRef) != 0)
        {
            // Any non-zero status, including item not found, gives null.
            return null;
        }

        var passwordBytes = new byte[passwordLength];
        // The bytes are copied into managed memory first because the unmanaged buffer is released
        // just below.
        Marshal.Copy(passwordData, passwordBytes, 0, (int)passwordLength);

        SecKeychainItemFreeContent(IntPtr.Zero, passwordData);

        return Encoding.UTF8.GetString(passwordBytes);
    }

    internal static void Remove(IApplication application, string key)
    {
        var itemRef = IntPtr.Zero;
        // A missing item is not an error; nothing happens.
        if (SecKeychainFindGenericPassword(IntPtr.Zero, (uint)application.ProductId.Length, application.ProductId, (uint)key.Length, key, out var _, out var passwordData, ref itemRef) == 0)
        {
            SecKeychainItemFreeContent(IntPtr.Zero, passwordData);
            SecKeychainItemDelete(itemRef);
        }
    }
}

internal static class SecureStorage
{
    public static bool Write(IApplication application, string key, string value)
    {
        try
        {
            // Windows is checked first, then macOS. On any other system, Write and Remove do
            // nothing yet report true, while Read throws NotSupportedException, which its catch
            // turns into null.
            if (OperatingSystem.IsWindows())
            {
                // CurrentUser scope ties the encrypted file to this Windows account; an Unprotect
                // call under another account fails, and Read then returns null.
                var data = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(value),
                    null,
                    DataProtectionScope.CurrentUser);
                var path = GetWindowsPath(application, key);
                // Creates SecureData on the first write; the key is used directly as the file
                // name, so it must be a valid one.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, data);
            }
            else if (OperatingSystem.IsMacOS())
            {
                MacOSKeychain.Set(application, key, value);
            }

            return true;
        }
        catch (Exception e)
        {
            // Only the key is logged, never the value.
            Trace.WriteLine($"Failed to set secure storage for key '{key}': {e}");
            return false;
        }
    }

    public static string Read(IApplication application, string key)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var path = GetWindowsPath(application, key);
                // A key that was never written reads as null without calling DPAPI.
                if (!File.Exists(path))
                {
                    return null;
                }

                var data = File.ReadAllBytes(path);
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    data,
                    null,
                    DataProtectionScope.CurrentUser));
            }

            if (OperatingSystem.IsMacOS())
            {
                return MacOSKeychain.Get(application, key);
            }

            throw new NotSupportedException("Secure storage is only supported on Windows and macOS");
        }
        catch (Exception e)
        {
            Trace.WriteLine($"Failed to get secure storage for key '{key}': {e}");
            return null;
        }
    }

    public static bool Remove(IApplication application, string key)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var path = GetWindowsPath(application, key);
                // An absent file is skipped, so removing a key that was never stored still returns
                // true.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                MacOSKeychain.Remove(application, key);
            }

            return true;
        }
        catch (Exception e)
        {
            Trace.WriteLine($"Failed to remove secure storage for key '{key}': {e}");
            return false;
        }
    }

    private static string GetWindowsPath(IApplication application, string key)
    {
        // For example, key token with LocalApplicationDataPath C:\App gives
        // C:\App\SecureData\token.
        return Path.Combine(application.LocalApplicationDataPath.LocalPath, "SecureData", key);
    }
}
