/*
 * Starts native media library initialisation once, on a background task, when the class is first
 * used, and exposes that task so readers can wait for it. It also holds the single logging
 * delegate whose function pointer is handed to the native side and which forwards messages to
 * trace output.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Octopus.Colori.Core;

namespace Octopus.Colori.Media;

public class Native
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void ImagePlaneHandlerDelegate(ulong planeIndex, byte* data, ulong stride, nint computeBuffer);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void ImageFormatHandlerDelegate(PixelFormat format);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void LogHandlerDelegate([MarshalAs(UnmanagedType.LPStr)] string message);


    [DllImport("Media.Native", EntryPoint = "Api_Init")]
    internal static extern void Api_Init(nint logHandler);

    public static Task ApiInitialisation { get; }
    /// <summary>
    /// Held in a static property so the delegate lives for the whole process and its function
    /// pointer stays valid.
    /// </summary>
    internal static LogHandlerDelegate LogCallbackDelegate { get; }

    static Native()
    {
        // Assigned before the task starts because the task passes its function pointer to
        // Api_Init.
        LogCallbackDelegate = Log;
        ApiInitialisation = Task.Run(() => Api_Init(
            Marshal.GetFunctionPointerForDelegate<LogHandlerDelegate>(LogCallbackDelegate)));
    }

    internal static void Log(string message)
    {
        System.Diagnostics.Trace.Write(message);
    }
}
