/*
 * Builds cursors for Avalonia's resize cursor types from macOS's own private NSCursor resize
 * images. Every other cursor type, every other system and any failure on the way fall back to the
 * standard Avalonia cursor. The image is fetched through raw Objective-C runtime calls: the
 * cursor's NSImage is turned into TIFF data, then PNG data, and copied into a managed byte array.
 * That array is decoded into a bitmap, scaled to the image's point size and wrapped in a cursor
 * with the native hotspot.
 */
namespace Octopus.Colori.UI;

using Avalonia;
using Avalonia.Input;
using System;
using System.IO;
using System.Runtime.InteropServices;
using Bitmap = Avalonia.Media.Imaging.Bitmap;

public static class NativeCursor
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    // Basic ObjC bindings using the standard objc_msgSend; keep signature simple.
    [DllImport(ObjC, EntryPoint = "objc_getClass")] private static extern nint objc_getClass(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName")] private static extern nint sel_registerName(string name);
    /// <summary>
    /// objc_msgSend has one C entry point whose real signature depends on the selector, so each
    /// declaration here fixes one call shape: its arguments, and a pointer, unsigned, one-byte bool
    /// or struct result.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Msg(nint r, nint s);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Msg(nint r, nint s, nint a);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Msg(nint r, nint s, nint a, nint b);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nuint MsgU(nint r, nint s);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")][return: MarshalAs(UnmanagedType.I1)] private static extern bool MsgB(nint r, nint s, nint a);

    // CGPoint/CGSize for direct struct return via objc_msgSend
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern CGPoint MsgPoint(nint r, nint s);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern CGSize MsgSize(nint r, nint s);

    /// <summary>
    /// The field order and types follow the two-double layout of the native structs returned by
    /// size and hotSpot.
    /// </summary>
    private struct CGPoint { public double X, Y; }
    private struct CGSize { public double W, H; }

	/// <summary>
	/// Returns a new cursor on each call; nothing is cached.
	/// </summary>
	public static Cursor Get(StandardCursorType type)
	{
        if (!OperatingSystem.IsMacOS())
            return new Cursor(type);

        // Only map the private resize cursors.
        string? sel = type switch
        {
            StandardCursorType.TopLeftCorner     or StandardCursorType.BottomRightCorner => "_windowResizeNorthWestSouthEastCursor",
            StandardCursorType.TopRightCorner    or StandardCursorType.BottomLeftCorner  => "_windowResizeNorthEastSouthWestCursor",
            StandardCursorType.LeftSide          or StandardCursorType.RightSide or StandardCursorType.SizeWestEast => "_windowResizeEastWestCursor",
            StandardCursorType.TopSide           or StandardCursorType.BottomSide or StandardCursorType.SizeNorthSouth => "_windowResizeNorthSouthCursor",
            _ => null
        };
		if (sel is null)
			return new Cursor(type);

		try
		{
			var cls = objc_getClass("NSCursor");
			// The selector is sent only after the class confirms it responds to it, so a system
			// without these private selectors gets the standard cursor instead of a runtime error.
			var s   = sel_registerName(sel);

            // [NSCursor respondsToSelector:aSel] to verify availability.
			if (!MsgB(cls, sel_registerName("respondsToSelector:"), s))
				return new Cursor(type);

			var nsCursor = Msg(cls, s); // [NSCursor _windowResize… Cursor] class method
            // Get NSImage from cursor and the actual pixel size.
			var nsImage = Msg(nsCursor, sel_registerName("image"));
			var sz      = MsgSize(nsImage, sel_registerName("size"));
            // Hotspot is exposed on instances/class method as -hotSpot
            var hot     = MsgPoint(nsCursor, sel_registerName("hotSpot"));

            // TIFF -> bytes
            var tiffData = Msg(nsImage, sel_registerName("TIFFRepresentation"));
            // [NSBitmapImageRep imageRepWithData:]
            var rep      = Msg(objc_getClass("NSBitmapImageRep"), sel_registerName("imageRepWithData:"), tiffData);
            // -representationUsingType:NSBitmapImageFileTypePNG properties:nil
            var pngData  = Msg(rep, sel_registerName("representationUsingType:properties:"), (nint)4, IntPtr.Zero);
            // A zero result means the PNG conversion failed, so length and bytes are never read
            // from a null object.
            if (pngData == 0) return new Cursor(type);

            // NSData -> managed byte[]
            var length = (int)MsgU(pngData, sel_registerName("length"));
            var bytesPtr = Msg(pngData, sel_registerName("bytes"));
            var png = new byte[length];
            // Copies exactly length bytes out of the NSData buffer, so the bitmap decodes from
            // managed memory.
            Marshal.Copy(bytesPtr, png, 0, length);

            using var ms = new MemoryStream(png);
            using var src = new Bitmap(ms);

            // Scale to point size (avoids 2x/Retina sizing issues).
            int w = (int)Math.Round(sz.W), h = (int)Math.Round(sz.H);
            // A 32 by 32 pixel image whose size is 16 by 16 points becomes a 16 by 16 bitmap,
            // which matches the hotspot, also given in points.
            using var dst = src.CreateScaledBitmap(new PixelSize(w, h), Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);

            // Preserve native hotspot.
            int hx = (int)Math.Round(hot.X), hy = (int)Math.Round(hot.Y);
            // Hotspot rounding uses Math.Round's default round-half-to-even, so (7.5, 8.5) becomes
            // (8, 8).
            return new Cursor(dst, new PixelPoint(hx, hy));
		}
		catch
		{
            // Graceful degradation on any API mismatch.
			return new Cursor(type);
		}
	}
}
