/*
 * Wraps a native media writer. The constructor builds encoder parameters from a video encoder
 * configuration and creates the writer, and the native side then asks for each parameter by name
 * through a callback. Callers prepare the video encoder, and the audio encoder if needed, then
 * push data with EncodeVideoFrame and EncodeAudioFrames, call Finalize, and release the handle
 * with Dispose. Video planes are not passed in up front: the native side requests each plane, and
 * a callback reads it from the GPU queue into memory the native side supplies. After Dispose, any
 * member that reads NativePtr!.Value throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using OpenTK.Mathematics;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Media;

public class AvWriter : NativeWriter, IVideoWriter
{
    /// <summary>
    /// Set by the constructor, EncodeVideoFrame, EncodeAudioFrames and Finalize; the two Prepare
    /// methods return their error without updating it.
    /// </summary>
    public Error LastError { get; private set; }
    
    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern IntPtr MediaWriter_Create([MarshalAs(UnmanagedType.LPStr)] string filePath,
        Codec videoCodec, Codec audioCodec, IntPtr optionHandler, ref Error errorOut, IntPtr logHandler);

    /// <summary>
    /// A native creation error is reported through error and LastError rather than thrown, so the
    /// object still exists when creation failed.
    /// </summary>
    public unsafe AvWriter(Uri path, IVideoEncoderConfiguration configuration, out Error error) : base(path)
    {
        // Waits for native API initialisation before the first call into Media.Native.
        Native.ApiInitialisation.Wait();
        LastError = Error.Success;
        Configuration = (IVideoEncoderConfiguration)configuration.Clone();
        
        // -1 and Unset stand for "not derived"; HEVC obtains them only from a profile option that
        // parses.
        var bitDepth = -1;
        var chromaFormat = ChromaFormat.Unset;
        // H264 is fixed at 8-bit 4:2:0; any codec without a case here leaves bit depth at -1 and
        // chroma format Unset.
        switch (Configuration.VideoCodec)
        {
            case Codec.H264:
                bitDepth = 8;
                chromaFormat = ChromaFormat.YUV420;
                break;

            case Codec.H265:
                var profile = default(HevcProfile);
                if (Configuration.Options.TryGetValue("profile", out var profileString) &&
                    Hevc.TryParseProfile(profileString, out profile))
                {
                    bitDepth = profile.BitDepth();
                    chromaFormat = profile.ChromaFormat();
                }
                
                break;
        }
        
        // The native side calls this with an option name and gets back an integer. Names listed in
        // the switch are answered from typed configuration fields. Any other name is looked up in
        // Configuration.Options as an integer string, and -1 is returned when it is absent or not
        // a number. For example, "crf" set to "18" returns 18, while "crf" set to "high" returns
        // -1.
        OptionHandler = (option) =>
        {
            switch (option)
            {
                case "width": return Configuration.Dimensions.X;
                case "height": return Configuration.Dimensions.Y;
                case "framerate-numerator": return Configuration.Framerate.Numerator;
                case "framerate-denominator": return Configuration.Framerate.Denominator;
                case "bit-depth": return bitDepth;
                case "chroma-format": return (int)chromaFormat;
                case "audio-sample-rate": return Configuration.AudioRate;
                case "audio-channels": return Configuration.AudioChannels;
                
                // A preset string that Preset.TryParse rejects breaks out of the switch and is
                // tried below as a plain integer before -1 is returned.
                case "preset":
                    if (Configuration.Options.TryGetValue(option, out var presetString) &&
                        Preset.TryParse(presetString, out var preset))
                        return (int)preset;
                    break;
                
                case "orientation": return (int)Configuration.Orientation;
                
                // An unset hour is sent as 0.
                case "timecode-h": return Configuration.Timecode.Hour ?? 0;
                case "timecode-m": return (int)Configuration.Timecode.Minute;
                case "timecode-s": return Configuration.Timecode.Second;
                case "timecode-f": return (int)Configuration.Timecode.Frame;
                // Only an explicit false sends 0; any other value sends 1.
                case "timecode-drop-frame": return Configuration.Timecode.DropFrame != false ? 1 : 0;
                
                case "gammaspace": return (int)Configuration.GammaSpace;
                case "colorspace": return (int)Configuration.ColorSpace;
            }

            if (Configuration.Options.TryGetValue(option, out var optionString) && int.TryParse(optionString, out var result))
                return result;
            
            return -1;
        };
        
        // A property cannot be passed by ref, so the native call writes into a local that is
        // copied back afterwards.
        var errorOut = LastError;
        NativePtr = MediaWriter_Create(path.LocalPath,Configuration.VideoCodec, Configuration.AudioCodec,
            Marshal.GetFunctionPointerForDelegate(OptionHandler), ref errorOut,
                Marshal.GetFunctionPointerForDelegate(Native.LogCallbackDelegate));
        LastError = errorOut;
        error = LastError;
    }

    private IVideoEncoderConfiguration Configuration { get; set; }

    public void Dispose()
    {
        // The null check makes a second Dispose a no-op instead of destroying the native writer
        // twice.
        if (NativePtr != null)
        {
            Writer_Destroy(NativePtr.Value);
            NativePtr = null;
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int OptionHandlerDelegate([MarshalAs(UnmanagedType.LPStr)] string option);

    /// <summary>
    /// Holding the delegate in a property keeps it reachable as long as the writer object is; the
    /// function pointer given to MediaWriter_Create is valid only while this delegate is alive.
    /// </summary>
    private OptionHandlerDelegate OptionHandler { get; }

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern unsafe Error Writer_PrepareVideoEncoder(IntPtr writerPtr, IntPtr pixelFormatHandler,
        MediaAccelerator mediaAccelerator,
        ulong softwareEncodeThreads,
        IntPtr computeContext);
    
    /// <summary>
    /// Collects the pixel formats the native encoder reports through the callback during this call.
    /// Duplicate reports collapse in the set. The error is returned separately, and the set holds
    /// only what was reported before the call returned.
    /// </summary>
    public IReadOnlySet<PixelFormat> PrepareVideoEncoder(MediaAccelerator mediaAccelerator, uint softwareEncodeThreads, IContext context, out Error error)
    {
        var formats = new HashSet<PixelFormat>();
        var pixelFormatHandler = new Native.ImageFormatHandlerDelegate(format => formats.Add(format));
        error = Writer_PrepareVideoEncoder(NativePtr!.Value, Marshal.GetFunctionPointerForDelegate(pixelFormatHandler),
            mediaAccelerator, softwareEncodeThreads, context.NativeHandle);
        // Keeps the callback alive until the native call has returned, so the collector cannot
        // reclaim it while native code holds its pointer.
        GC.KeepAlive(pixelFormatHandler);
        return formats;
    }

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern Error Writer_PrepareAudioEncoder(IntPtr writerPtr);
    
    public Error PrepareAudioEncoder() => Writer_PrepareAudioEncoder(NativePtr!.Value);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern unsafe Error Writer_EncodeVideoFrame(IntPtr writerPtr, ulong stream, PixelFormat format,
        IntPtr imagePlaneHandler);
    
    /// <summary>
    /// For each plane the native encoder asks for, the callback reads the frame's buffer for that
    /// plane into the memory at data using the given stride; computeBuffer is ignored.
    /// </summary>
    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "<Pending>")]
    public unsafe Error EncodeVideoFrame(uint videoStream, IFrame frame, IContext context, IQueue queue)
    {
        var imagePlaneCallback = new Native.ImagePlaneHandlerDelegate(
            (planeIndex, data, stride, computeBuffer) =>
            {
                queue.ReadImage(frame.Buffers[planeIndex], (IntPtr)data, (uint?)stride);
            });
        
        LastError = Writer_EncodeVideoFrame(NativePtr!.Value, videoStream, frame.PixelFormat,
            Marshal.GetFunctionPointerForDelegate(imagePlaneCallback));
        GC.KeepAlive(imagePlaneCallback);
        
        return LastError;
    }
    
    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern unsafe Error Writer_EncodeAudioFrames(IntPtr writerPtr, ulong stream, float* frames,
        ulong frameCount);

    public unsafe Error EncodeAudioFrames(uint audioStream, Span<float> frames, ulong frameCount)
    {
        // Pins the span so its memory cannot move while native code reads it; frameCount is passed
        // as given and is not checked against frames.Length here.
        fixed (float* ptr = &frames.GetPinnableReference())
        {
            LastError = Writer_EncodeAudioFrames(NativePtr!.Value, audioStream, ptr, frameCount);
        }

        return LastError;
    }

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern MediaAccelerator Writer_HardwareVideoEncoder(IntPtr writerPtr);
    
    public MediaAccelerator HardwareVideoEncoder => Writer_HardwareVideoEncoder(NativePtr!.Value);

    [DllImport("Media.Native", CallingConvention = CallingConvention.Cdecl)]
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private static extern Error Writer_Finalize(nint writerPtr);
    
    public Error Finalize()
    {
        LastError = Writer_Finalize(NativePtr!.Value);
        return LastError;
    }
}
