/*
 * Base for writers driven through a native library handle. It holds the target file URI and a
 * nullable native pointer set by subclasses. Encoder-state queries and resets are forwarded to
 * native functions.
 */
using System.Runtime.InteropServices;

namespace Octopus.Colori.Media;

public class NativeWriter
{
    [DllImport("Media.Native", EntryPoint = "Writer_ResetEncoder")]
    protected static extern void Writer_ResetEncoder(nint writerPtr);

    [DllImport("Media.Native", EntryPoint = "Writer_EncoderPrepared")]
    protected static extern int Writer_EncoderPrepared(nint writerPtr);

    [DllImport("Media.Native", EntryPoint = "Writer_Destroy")]
    protected static extern void Writer_Destroy(nint writerPtr);

    public Uri FilePath { get; protected set; }

    protected nint? NativePtr { get; set; }

    protected NativeWriter(Uri filePath) {
        FilePath = filePath;
    }

    /// <summary>
    /// NativePtr is read through Value, so this and ResetEncoder throw InvalidOperationException
    /// while no handle is set.
    /// </summary>
    public bool EncoderPrepared => Writer_EncoderPrepared(NativePtr!.Value) != 0;

    public void ResetEncoder() {
        Writer_ResetEncoder(NativePtr!.Value);
    }
}
