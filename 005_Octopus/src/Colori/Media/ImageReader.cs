/*
 * Wraps a native image reader handle: the constructor creates it from a file path and reports the
 * creation error, and the size, orientation, pixel format, gamma and colour space properties query
 * the handle on every access. Decode handles only the BGRA8, RGBA8 and RGBA16 codec formats. For
 * these it passes the native decoder a per-plane callback that uploads each decoded plane into the
 * matching frame buffer through the queue. Handle lifetime and the codec, validity and reset
 * queries come from NativeReader.
 */
using System.Runtime.InteropServices;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using OpenTK.Mathematics;

namespace Octopus.Colori.Media;

public sealed class ImageReader : NativeReader, IImageReader
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate void AudioFramesHandler(float* data, ulong count);

    [DllImport("Media.Native", EntryPoint = "ImageReader_Create")]
    private static extern nint ImageReader_Create(
        [MarshalAs(UnmanagedType.LPStr)]
        string filePath, ref Error errorOut, nint logHandler);

    [DllImport("Media.Native", EntryPoint = "ImageReader_PrepareDecoder")]
    private static extern Error ImageReader_PrepareDecoder(nint readerPtr);

    [DllImport("Media.Native", EntryPoint = "ImageReader_Decode")]
    private static extern Error ImageReader_Decode(nint readerPtr, nint imagePlaneHandler);

    [DllImport("Media.Native", EntryPoint = "Reader_Dimensions_x")]
    private static extern int Reader_Dimensions_x(nint readerPtr);

    [DllImport("Media.Native", EntryPoint = "Reader_Dimensions_y")]
    private static extern int Reader_Dimensions_y(nint readerPtr);

    [DllImport("Media.Native", EntryPoint = "Reader_ImageOrientation")]
    private static extern Orientation Reader_ImageOrientation(nint readerPtr);

    [DllImport("Media.Native", EntryPoint = "Reader_PixelFormat")]
    private static extern PixelFormat Reader_PixelFormat(nint readerPtr);

    [DllImport("Media.Native", EntryPoint = "Reader_GammaSpace")]
    private static extern Correction.GammaSpace Reader_GammaSpace(nint readerPtr);

    [DllImport("Media.Native", EntryPoint = "Reader_ColorSpace")]
    private static extern Correction.ColorSpace Reader_ColorSpace(nint readerPtr);

    public Error LastError { get; private set; }

    public ImageReader(string filePath, out Error error) : base(filePath)
    {
        LastError = Error.None;
        var err = LastError;
        NativePtr = ImageReader_Create(filePath, ref err, Marshal.GetFunctionPointerForDelegate(Native.LogCallbackDelegate));
        LastError = err;
        error = err;
    }

    /// <summary>
    /// Nulls the handle, so a second call does nothing; afterwards any member using
    /// NativePtr!.Value throws InvalidOperationException.
    /// </summary>
    public void Dispose()
    {
        if (NativePtr != null)
        {
            Reader_Destroy(NativePtr.Value);
            NativePtr = null;
        }
    }

    public Error PrepareDecoder()
    {
        var error = ImageReader_PrepareDecoder(NativePtr!.Value);
        LastError = error;
        return error;
    }

    public unsafe Error Decode(IFrame frame, IQueue queue)
    {
        // CodecFormat is a native query; any other format returns CodecUnsupported without
        // decoding.
        if (CodecFormat is PixelFormat.BGRA8 or PixelFormat.RGBA8 or PixelFormat.RGBA16)
        {
            // Each plane goes into the buffer at the same index, covering it fully from (0, 0)
            // with the native row stride; computeBuffer is not used.
            var planeHandler = new Native.ImagePlaneHandlerDelegate((planeIndex, data, stride, computeBuffer) =>
            {
                queue.ModifyImage(frame.Buffers[planeIndex], new(0, 0), frame.Buffers[planeIndex].Dimensions, data,
                    0, (uint)stride);
            });
            // Set before decoding, so it stays set even when decoding fails.
            frame.Metadata.UpsideDown = true;
            // Only a raw function pointer reaches native code, so nothing else keeps the delegate
            // reachable; the KeepAlive below stops the collector from freeing it while the decode
            // is still running.
            LastError = ImageReader_Decode(NativePtr!.Value, Marshal.GetFunctionPointerForDelegate<Native.ImagePlaneHandlerDelegate>(planeHandler));
            GC.KeepAlive(planeHandler);
            return LastError;
        }
        return Error.CodecUnsupported;
    }

    /// <summary>
    /// Makes two native calls on each access.
    /// </summary>
    public Vector2i Dimensions => new(Reader_Dimensions_x(NativePtr!.Value), Reader_Dimensions_y(NativePtr!.Value));

    public Orientation Orientation => Reader_ImageOrientation(NativePtr!.Value);

    public PixelFormat CodecFormat => Reader_PixelFormat(NativePtr!.Value);

    public Correction.GammaSpace GammaSpace => Reader_GammaSpace(NativePtr!.Value);

    public Correction.ColorSpace ColorSpace => Reader_ColorSpace(NativePtr!.Value);
}
