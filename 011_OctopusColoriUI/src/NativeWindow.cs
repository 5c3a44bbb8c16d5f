/*
 * Wraps window operations that need the native handle: toggling full screen, turning off an
 * application-wide full-screen menu setting, setting a window's color and gamma space through a
 * Media.Native call, and reading the macOS window number that Marketing passes to the capture
 * tool. On macOS the Avalonia handle may describe an NSView, so ToggleFullScreen and GetWindowId
 * first ask the view for its window before messaging it.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using Octopus.Colori.Correction;
using System;
using System.Runtime.InteropServices;

namespace Octopus.Colori.UI;

/// <summary>
/// Processes window level events like full screen, color space and identifiers.
/// </summary>
internal static class NativeWindow
{
    /// <summary>
    /// There is one objc_msgSend overload per argument shape used below. The string form passes a
    /// UTF-8 C string for stringWithUTF8String:, and the bool-plus-pointer form matches
    /// setBool:forKey:.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib")]
    private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

    [DllImport("/usr/lib/libobjc.dylib")]
    private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr arg);

    [DllImport("/usr/lib/libobjc.dylib")]
    private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string arg);

    [DllImport("/usr/lib/libobjc.dylib")]
    private static extern void objc_msgSend(IntPtr receiver, IntPtr selector, bool arg1, IntPtr arg2);

    [DllImport("/usr/lib/libobjc.dylib")]
    private static extern IntPtr sel_registerName(string name);

    [DllImport("/usr/lib/libobjc.dylib")]
    private static extern IntPtr objc_getClass(string name);

    [DllImport("Media.Native")]
    private static extern void Window_SetColorGammaSpace(IntPtr windowPtr, ColorSpace colorSpace, GammaSpace gammaSpace);

    internal static void ToggleFullScreen(Window window)
    {
        if (OperatingSystem.IsMacOS())
        {
            var platformHandle = window.TryGetPlatformHandle();
            if (platformHandle != null)
            {
                // The platform handle may be an NSView; resolve its window in that case.
                IntPtr nsWindowPointer = platformHandle.HandleDescriptor == "NSView"
                    ? objc_msgSend(platformHandle.Handle, sel_registerName("window"))
                    : platformHandle.Handle;
                var toggleFullScreenSelector = sel_registerName("toggleFullScreen:");
                // IntPtr.Zero is the nil sender. The return that follows keeps the WindowState
                // toggle below from also running on macOS.
                objc_msgSend(nsWindowPointer, toggleFullScreenSelector, IntPtr.Zero);
                return;
            }
        }

        // This runs off macOS or when no handle exists. FullScreen goes to Normal, and any other
        // state, Maximized included, goes to FullScreen.
        window.WindowState = window.WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
    }

    internal static void DisableAutomaticFullScreenMenuItem()
    {
        if (!OperatingSystem.IsMacOS())
            return;

        IntPtr userDefaultsClass = objc_getClass("NSUserDefaults");
        IntPtr standardUserDefaults = objc_msgSend(userDefaultsClass, sel_registerName("standardUserDefaults"));

        IntPtr nsStringClass = objc_getClass("NSString");
        IntPtr keyString = objc_msgSend(nsStringClass, sel_registerName("stringWithUTF8String:"), "NSFullScreenMenuItemEverywhere");

        // The key is built as an NSString first, because setBool:forKey: takes an object key
        // rather than a C string.
        objc_msgSend(standardUserDefaults, sel_registerName("setBool:forKey:"), false, keyString);
    }

    internal static void SetColorGammaSpace(Window window, ColorSpace colorSpace, GammaSpace gammaSpace)
    {
        var platformHandle = window.TryGetPlatformHandle();
        // A missing or zero handle skips the native call without error.
        if (platformHandle != null && platformHandle.Handle != IntPtr.Zero)
            Window_SetColorGammaSpace(platformHandle.Handle, colorSpace, gammaSpace);
    }

    internal static long? GetWindowId(Window window)
    {
        if (!OperatingSystem.IsMacOS())
            return null;

        var platformHandle = window.TryGetPlatformHandle();
        if (platformHandle == null)
            return null;

        // On macOS, the platform handle may be an NSView; resolve its window in that case.
        IntPtr nsWindowPointer = platformHandle.HandleDescriptor == "NSView"
            ? objc_msgSend(platformHandle.Handle, sel_registerName("window"))
            : platformHandle.Handle;
        if (nsWindowPointer == IntPtr.Zero)
            return null;

        // The window number comes back in a pointer-sized value and widens to long on return.
        nint windowId = objc_msgSend(nsWindowPointer, sel_registerName("windowNumber"));
        return windowId;
    }
}
