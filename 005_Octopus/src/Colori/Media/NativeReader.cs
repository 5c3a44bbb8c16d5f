/*
 * Base for readers backed by a native handle: it stores the file path and a nullable handle and
 * offers shared native queries for validity, support, codec, decoder state and reset. Valid and
 * Supported return false when there is no handle, while Codec, DecoderPrepared and ResetDecoder
 * need one. The container comes from the file extension alone, not the file contents.
 */
using System.IO;
using System.Runtime.InteropServices;
using Octopus.Colori.Core;

namespace Octopus.Colori.Media;

public class NativeReader
{
    [DllImport("Media.Native", EntryPoint = "Reader_ResetDecoder")]
    protected static extern void Reader_ResetDecoder(nint readerPtr);

    [DllImport("Media.Native", EntryPoint = "Reader_DecoderPrepared")]
    protected static extern int Reader_DecoderPrepared(nint readerPtr);

    [DllImport("Media.Native", EntryPoint = "Reader_Destroy")]
    protected static extern void Reader_Destroy(nint readerPtr);

    [DllImport("Media.Native", EntryPoint = "Reader_Valid")]
    protected static extern bool Reader_Valid(nint readerPtr);

    [DllImport("Media.Native", EntryPoint = "Reader_Supported")]
    protected static extern bool Reader_Supported(nint readerPtr);

    [DllImport("Media.Native", EntryPoint = "Reader_Codec")]
    private static extern Codec Reader_Codec(nint readerPtr);

    public bool Valid => NativePtr.HasValue && Reader_Valid(NativePtr.Value);

    public bool Supported => NativePtr.HasValue && Reader_Supported(NativePtr.Value);

    public string FilePath { get; protected set; }

    /// <summary>
    /// Set by derived constructors and cleared by their Dispose.
    /// </summary>
    protected nint? NativePtr { get; set; }

    protected NativeReader(string filePath)
    {
        FilePath = filePath;
    }

    public Container Container
    {
        get
        {
            // The extension keeps its leading dot as returned by Path.GetExtension; an
            // unrecognised one throws NotSupportedException.
            if(Containers.ForExtension(Path.GetExtension(FilePath)) is not { } container)
            {
                throw new NotSupportedException("Unknown container for video: " + Path.GetExtension(FilePath));
            }
            return container;
        }
    }

    public Codec Codec => Reader_Codec(NativePtr!.Value);

    /// <summary>
    /// The native int is treated as true when it is nonzero.
    /// </summary>
    public bool DecoderPrepared => Reader_DecoderPrepared(NativePtr!.Value) != 0;

    public virtual void ResetDecoder()
    {
        Reader_ResetDecoder(NativePtr!.Value);
    }
}
