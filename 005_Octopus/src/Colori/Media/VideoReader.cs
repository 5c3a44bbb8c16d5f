/*
 * Wraps a native video reader. The constructor opens the file in Media.Native, and the properties
 * query stream facts such as size, frame rate, pixel format, colour and audio straight from the
 * native handle on every read. DecodeVideoFrame fetches one frame through two callbacks that the
 * native side invokes during Reader_DecodeVideoFrame. The first reports the decoded pixel format;
 * the second hands over each image plane, either as host memory or as a native compute buffer.
 * Host planes are uploaded on the caller's queue, while compute buffers are copied on a separate
 * queue that is created on first use and dropped by ResetDecoder and Dispose.
 */
using OpenTK.Mathematics;
using System;
using System.Runtime.InteropServices;
using Octopus.Colori.Core;
using Octopus.Colori.Core.IO.Video;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Correction;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Media;

// ReSharper disable once InconsistentNaming
public sealed class VideoReader : NativeReader, IVideoReader
{
    /// <summary>
    /// Set only by the constructor; the decode methods report errors through return values or out
    /// parameters instead.
    /// </summary>
    public Error LastError { get; private set; }
    
    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern IntPtr VideoReader_Create([MarshalAs(UnmanagedType.LPStr)] string filePath,
        ref Error errorOut,
        IntPtr logHandler);
    
    /// <summary>
    /// A native creation error comes back through error and LastError rather than as an exception,
    /// so an object exists even when opening failed.
    /// </summary>
    public VideoReader(string filePath, out Error error) : base(filePath)
    {
        Native.ApiInitialisation.Wait();
        LastError = Error.Success;
        // A property cannot be passed by ref, so the native call writes into a local that is
        // copied back afterwards.
        var lastError = LastError;
        NativePtr = VideoReader_Create(filePath, ref lastError, Marshal.GetFunctionPointerForDelegate(Native.LogCallbackDelegate));
        LastError = lastError;
        error = LastError;
    }
    
    /// <summary>
    /// Releases the native reader once, then disposes the zero-copy queue if one was created;
    /// calling it again does nothing further.
    /// </summary>
    public void Dispose()
    {
        if (NativePtr != null)
        {
            Reader_Destroy(NativePtr.Value);
            NativePtr = null;
        }

        ZeroCopyQueue?.Dispose();
        ZeroCopyQueue = null;
    }

    public Error Decode(IFrame frame, IQueue queue)
    {
        return Error.ReaderMemberAccessFailed;
    }
    
    public Error PrepareDecoder()
    {
        return Error.Success;
    }

    /// <summary>
    /// The drop-frame flag crosses the boundary as a single byte, per the I1 marshalling.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void TimecodeHandlerDelegate(
        uint hour, uint minute, uint second, uint frame,
        [MarshalAs(UnmanagedType.I1)] bool dropFrame);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern Error Reader_PrepareVideoDecoder(IntPtr readerPtr,
        MediaAccelerator mediaAccelerator,
        ulong softwareDecodeThreads,
        IntPtr computeContext);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern MediaAccelerator Reader_HardwareVideoDecoder(IntPtr readerPtr);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern Error Reader_DecodeVideoFrame(IntPtr readerPtr, ulong frame, ulong stream,
        IntPtr imageFormatHandler, IntPtr imagePlaneHandler);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern bool Reader_ContainsTimecode(IntPtr readerPtr);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern Error Reader_Timecode(IntPtr readerPtr, IntPtr timecodeHandler);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern int Reader_Dimensions_x(IntPtr readerPtr);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern int Reader_Dimensions_y(IntPtr readerPtr);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern GPU.Orientation Reader_ImageOrientation(IntPtr readerPtr);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern int Reader_Framerate_Numerator(IntPtr readerPtr);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern int Reader_Framerate_Denominator(IntPtr readerPtr);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern ulong Reader_DurationFrames(IntPtr readerPtr);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern PixelFormat Reader_PixelFormat(IntPtr readerPtr);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern GammaSpace Reader_GammaSpace(IntPtr readerPtr);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern ColorSpace Reader_ColorSpace(IntPtr readerPtr);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern bool Reader_HasAudio(IntPtr readerPtr);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern int Reader_AudioSampleRate(IntPtr readerPtr);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern int Reader_AudioChannels(IntPtr readerPtr);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern Codec Reader_AudioCodec(IntPtr readerPtr);

    /// <summary>
    /// Allocates a new frame in whatever format the decoder reports, so the result is null when the
    /// format callback never fires; error carries the native result either way.
    /// </summary>
    public unsafe IFrame? DecodeVideoFrame(Metadata videoMetadata, ulong frameNumber, uint videoStream, IContext context,
        IQueue queue, out Error error)
    {
        var frame = default(IFrame);

        // The plane callback dereferences frame, so it depends on this callback having run first.
        // Every frame created here is flagged UpsideDown.
        var imageFormatCallback = new Native.ImageFormatHandlerDelegate((format) =>
        {
            frame = new Frame(format, videoMetadata, frameNumber, context, MemoryDeviceAccess.None, MemoryHostAccess.Default);
            frame.Metadata.UpsideDown = true;
        });

        var imagePlaneCallback = new Native.ImagePlaneHandlerDelegate(
            (planeIndex, data, stride, computeBuffer) =>
            {
                // A nonzero computeBuffer means the plane is already a native compute image. It is
                // copied into the frame buffer on ZeroCopyQueue and waited on synchronously, so
                // the copy is complete before the callback returns.
                if (computeBuffer != 0)
                {
                    // Created from the context passed with the first zero-copy plane. Later calls
                    // reuse it whatever context they pass, until ResetDecoder or Dispose clears
                    // it.
                    ZeroCopyQueue ??= context.CreateQueue();
                    ZeroCopyQueue.CopyNativeImage(computeBuffer, new Vector2i(0, 0),
                        frame.Buffers[planeIndex], new Vector2i(0, 0),
                        frame.Buffers[planeIndex].Dimensions);
                    ZeroCopyQueue.WaitForComplete();
                    return;
                }
                
                // Host planes are uploaded over the whole buffer from offset (0,0) on the caller's
                // queue using the native stride, and are not waited on here.
                queue.ModifyImage(frame.Buffers[planeIndex], new Vector2i(0, 0),
                    frame.Buffers[planeIndex].Dimensions, data, 0, (uint?)stride);
            });
        
        error = Reader_DecodeVideoFrame(NativePtr!.Value, frameNumber, videoStream,
            Marshal.GetFunctionPointerForDelegate(imageFormatCallback),
            Marshal.GetFunctionPointerForDelegate(imagePlaneCallback));
        // Both delegates stay alive until the native call has returned.
        GC.KeepAlive(imagePlaneCallback);
        GC.KeepAlive(imageFormatCallback);

        if (frame is not null)
        {
            // The completion event of the caller's queue becomes ContentsUpdatedEvent, so users of
            // the frame can wait on it for the uploads.
            queue.AsyncWaitForComplete(out var evt);
            frame.ContentsUpdatedEvent = evt;
        }
        
        return frame;
    }
    
    /// <summary>
    /// Decodes into a frame the caller supplies, and writes pixels only when the reported format
    /// equals frame.PixelFormat; on a mismatch the buffers are left as they were.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "<Pending>")]
    public unsafe Error DecodeVideoFrame(ulong frameNumber, uint videoStream, IFrame frame, IContext context, IQueue queue)
    {
        var error = Error.Success;
        
        var correctPixelFormat = false;

        var imageFormatCallback = new Native.ImageFormatHandlerDelegate((format) =>
        {
            correctPixelFormat = format == frame.PixelFormat;

            if (correctPixelFormat)
                frame.Metadata.UpsideDown = true;
        });

        var imagePlaneCallback = new Native.ImagePlaneHandlerDelegate(
            (planeIndex, data, stride, computeBuffer) =>
            {
                // Every plane is skipped when the format did not match, or when no format was
                // reported at all.
                if (!correctPixelFormat) return;
                
                if (computeBuffer != 0)
                {
                    ZeroCopyQueue ??= context.CreateQueue();
                    ZeroCopyQueue.CopyNativeImage(computeBuffer, new Vector2i(0, 0),
                        frame.Buffers[planeIndex], new Vector2i(0, 0),
                        frame.Buffers[planeIndex].Dimensions);
                    ZeroCopyQueue.WaitForComplete();
                    return;
                }
                
                queue.ModifyImage(frame.Buffers[planeIndex], new Vector2i(0, 0),
                    frame.Buffers[planeIndex].Dimensions, data, 0, (uint?)stride);
            });
        
        error = Reader_DecodeVideoFrame(NativePtr!.Value, frameNumber, videoStream,
            Marshal.GetFunctionPointerForDelegate(imageFormatCallback),
            Marshal.GetFunctionPointerForDelegate(imagePlaneCallback));
        GC.KeepAlive(imagePlaneCallback);
        GC.KeepAlive(imageFormatCallback);
        
        // The frame number and a cleared timecode are applied even when decoding failed or the
        // format did not match.
        if (frame.Metadata is IVideoFrameMetadata videoFrameMetadata)
        {
            videoFrameMetadata.FrameNumber = frameNumber;
            videoFrameMetadata.Timecode = null;
        }
        
        // The completion event is set on every path, even when nothing was queued.
        queue.AsyncWaitForComplete(out var evt);
        frame.ContentsUpdatedEvent = evt;

        // There are three cases. If the format matched, the native result is returned as is. If
        // the format mismatched and the native call returned an error, that error is returned. If
        // the format mismatched but the native call returned success, FrameAllocationFailed is
        // returned.
        return correctPixelFormat ? error : error.IsError() ? error : Error.FrameAllocationFailed;
    }

    /// <summary>
    /// Also drops the zero-copy queue, so the next zero-copy plane creates a fresh one from the
    /// context passed at that time.
    /// </summary>
    public override void ResetDecoder()
    {
        base.ResetDecoder();
        ZeroCopyQueue?.Dispose();
        ZeroCopyQueue = null;
    }

    private IQueue? ZeroCopyQueue { get; set; }
    
    public MediaAccelerator HardwareVideoDecoder => Reader_HardwareVideoDecoder(NativePtr!.Value);

    public Error PrepareDecoder(MediaAccelerator mediaAccelerator, uint softwareDecodeThreads, IContext context) =>
        Reader_PrepareVideoDecoder(NativePtr!.Value, mediaAccelerator, softwareDecodeThreads, context.NativeHandle);

    /// <summary>
    /// Returns null when the stream has no timecode, and also when Reader_Timecode never invokes
    /// the callback, since its error result is discarded. The ushort casts truncate any hour,
    /// second or frame value above 65535.
    /// </summary>
    public Timecode? StartTimecode
    {
        get
        {
            if (!Reader_ContainsTimecode(NativePtr!.Value)) return null;
            var timecode = default(Timecode?);

            var callback = new TimecodeHandlerDelegate((hour, minute, second, frame, dropFrame) =>
            {
                timecode = new Timecode((ushort)frame, (ushort)second, minute, (ushort)hour, dropFrame);
            });
            
            _ = Reader_Timecode(NativePtr!.Value, Marshal.GetFunctionPointerForDelegate(callback));
            GC.KeepAlive(callback);

            return timecode;
        }
    }
    
    /// <summary>
    /// Each property read is a fresh native call; Dimensions and Framerate each make two, one per
    /// component.
    /// </summary>
    public Vector2i Dimensions => new(Reader_Dimensions_x(NativePtr!.Value), Reader_Dimensions_y(NativePtr!.Value));
    
    public Orientation Orientation => Reader_ImageOrientation(NativePtr!.Value);
    
    public Rational Framerate =>
        new(Reader_Framerate_Numerator(NativePtr!.Value), Reader_Framerate_Denominator(NativePtr!.Value));
    
    public ulong DurationFrames => Reader_DurationFrames(NativePtr!.Value);
    
    public PixelFormat CodecFormat => Reader_PixelFormat(NativePtr!.Value);
    
    public GammaSpace GammaSpace => Reader_GammaSpace(NativePtr!.Value);
    
    public ColorSpace ColorSpace => Reader_ColorSpace(NativePtr!.Value);
    
    public bool HasAudio => Reader_HasAudio(NativePtr!.Value);
    
    public int AudioSampleRate => Reader_AudioSampleRate(NativePtr!.Value);
    
    public int AudioChannels => Reader_AudioChannels(NativePtr!.Value);
    
    public Codec AudioCodec => Reader_AudioCodec(NativePtr!.Value);
}
