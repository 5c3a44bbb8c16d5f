/*
 * Reads the pointer's absolute screen position and hides or shows the system cursor through each
 * platform's native API: Win32 on Windows, CoreGraphics and the Objective-C runtime on macOS, and
 * X11 on Linux for the position. Hidden records the last Hide or Show that took effect. On systems
 * other than Windows and macOS, Hide and Show do nothing and leave Hidden unchanged.
 */
namespace Octopus.Colori.UI;

using Avalonia;
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Manages the absolute cursor position
/// </summary>
internal static class NativePointer
{
    /// <summary>
    /// If currently hidden
    /// </summary>
    public static bool Hidden { get; private set; } = false;

    /// <summary>
    /// Two 32-bit ints in this order, the layout GetCursorPos fills.
    /// </summary>
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [StructLayout (LayoutKind.Sequential)]
    private struct CGPoint { public double x, y; }
    [DllImport ("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern CGPoint CGEventGetLocation (IntPtr evt);
    [DllImport ("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern IntPtr CGEventCreate (IntPtr source);

    [DllImport ("libX11.so.6")]
    private static extern IntPtr XOpenDisplay (IntPtr name);
    [DllImport ("libX11.so.6")]
    private static extern IntPtr XDefaultRootWindow (IntPtr display);
    [DllImport ("libX11.so.6")]
    private static extern bool XQueryPointer (IntPtr display, IntPtr window, out IntPtr root, out IntPtr child, out int rootX, out int rootY, out int winX, out int winY, out uint mask);
    /// <summary>
    /// The X11 connection of the queries, opened on first use and kept.
    /// </summary>
    private static IntPtr x11Display;

    /// <summary>
    /// The absolute position on screen.
    /// </summary>
    public static Point Position
    {
        // Returns screen coordinates in each platform's own space (the X11 root window's on Linux);
        // other systems, and Linux without an X display, throw instead.
        get
        {
            if (RuntimeInformation.IsOSPlatform (OSPlatform.Windows))
            {
                GetCursorPos (out var point);
                return new Point (point.X, point.Y);
            }
            else if (RuntimeInformation.IsOSPlatform (OSPlatform.OSX))
            {
                // A CGEvent created with no source carries the current pointer location, which
                // CGEventGetLocation then reads.
                var evt = CGEventCreate (IntPtr.Zero);
                var pt = CGEventGetLocation (evt);
                // Fractions are cut off, not rounded: 100.7 becomes 100.
                return new Point ((int)pt.x, (int)pt.y);
            }
            else if (OperatingSystem.IsLinux () && (x11Display != IntPtr.Zero || (x11Display = XOpenDisplay (IntPtr.Zero)) != IntPtr.Zero))
            {
                // Only the root-relative x and y are kept. The child window, the window-relative
                // coordinates and the button mask are discarded.
                XQueryPointer (x11Display, XDefaultRootWindow (x11Display), out _, out _, out var x, out var y, out _, out _, out _);
                return new Point (x, y);
            }
            else
            {
                throw new PlatformNotSupportedException ("Unsupported OS for cursor position.");
            }
        }
    }

    /// <summary>
    /// Hides the cursor.
    /// </summary>
    public static void Hide ()
    {
        // NSCursor hide/unhide and Win32 ShowCursor each keep a system counter, so every Hide
        // needs one matching Show. Hidden is a plain flag and does not track that count.
        if (OperatingSystem.IsMacOS ())
        {
            var nsCursor = objc_getClass ("NSCursor");
            var hideSel = sel_registerName ("hide");
            objc_msgSend (nsCursor, hideSel);
            Hidden = true;
        }
        else if (OperatingSystem.IsWindows ())
        {
            ShowCursor(false);
            Hidden = true;
        }
    }

    /// <summary>
    /// Shows the cursor.
    /// </summary>
    public static void Show ()
    {
        if (OperatingSystem.IsMacOS ())
        {
            var nsCursor = objc_getClass ("NSCursor");
            var unhideSel = sel_registerName ("unhide");
            objc_msgSend (nsCursor, unhideSel);
            Hidden = false;
        }
        else if (OperatingSystem.IsWindows ())
        {
            ShowCursor(true);
            Hidden = false;
        }
    }

    /// <summary>
    /// These bindings load libobjc.dylib, a different path from NativeCursor's libobjc.A.dylib. The
    /// void objc_msgSend form suits hide and unhide, which take no arguments and return nothing.
    /// </summary>
    [DllImport ("/usr/lib/libobjc.dylib")]
    private static extern IntPtr objc_getClass (string className);

    [DllImport ("/usr/lib/libobjc.dylib")]
    private static extern IntPtr sel_registerName (string selector);

    [DllImport ("/usr/lib/libobjc.dylib")]
    private static extern void objc_msgSend (IntPtr receiver, IntPtr selector);

    [DllImport ("user32.dll")]
    private static extern int ShowCursor (bool bShow);
}
