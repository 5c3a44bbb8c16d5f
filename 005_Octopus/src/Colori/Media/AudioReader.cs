/*
 * Wraps a native audio reader handle whose constructor first waits for the shared native
 * initialisation, then creates the reader and reports the creation error through both the out
 * parameter and LastError. Track properties are read from the handle once and cached as a single
 * 32-bit float track at stream index 0. DecodeFrames pins the caller's span and gives the native
 * decoder a callback that copies the delivered samples into it, cut to the span's length. Dispose
 * releases the handle through the base class's destroy call.
 */
using OpenTK.Mathematics;
using System.Runtime.InteropServices;
using Octopus.Colori.Audio;
using Octopus.Colori.Core;

namespace Octopus.Colori.Media;

public sealed class AudioReader : NativeReader, IAudioReader
{
    /// <summary>
    /// Native callback signature: a pointer to float samples plus the number of frames they hold.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate void AudioFramesHandler(float* data, ulong count);

    [DllImport("Media.Native", EntryPoint = "AudioReader_Create")]
    private static extern nint AudioReader_Create(
        [MarshalAs(UnmanagedType.LPStr)]
    string filePath, ref Error errorOut, nint logHandler);

    [DllImport("Media.Native", EntryPoint = "AudioReader_ChannelCount")]
    private static extern int AudioReader_ChannelCount(nint readerPtr);

    [DllImport("Media.Native", EntryPoint = "AudioReader_SampleRate")]
    private static extern int AudioReader_SampleRate(nint readerPtr);

    [DllImport("Media.Native", EntryPoint = "AudioReader_DurationFrames")]
    private static extern ulong AudioReader_DurationFrames(nint readerPtr);

    [DllImport("Media.Native", EntryPoint = "AudioReader_PrepareDecoder")]
    private static extern Error AudioReader_PrepareDecoder(nint readerPtr);

    [DllImport("Media.Native", EntryPoint = "AudioReader_DecodeFrames")]
    private static extern Error AudioReader_DecodeFrames(nint readerPtr,
        ulong startFrame, ulong count, ulong audioStream, AudioFramesHandler audioFramesHandler);

    /// <summary>
    /// Null until Tracks is first read; filled once and reused after that.
    /// </summary>
    private IReadOnlyList<ITrackProperties>? cachedTracks;

    public IReadOnlyList<ITrackProperties> Tracks
    {
        get
        {
            if (cachedTracks == null)
            {
                // Bit depth and format are fixed because the decode callback always delivers float
                // samples.
                var audioProperties = new TrackProperties
                {
                    ChannelCount = AudioReader_ChannelCount(NativePtr!.Value),
                    SampleRate = AudioReader_SampleRate(NativePtr!.Value),
                    DurationFrames = AudioReader_DurationFrames(NativePtr!.Value),
                    BitDepth = 32,
                    StreamIndex = 0,
                    Format = SampleFormat.Float32
                };
                cachedTracks = new List<ITrackProperties>
                {
                    audioProperties
                };
            }
            return cachedTracks;
        }
    }

    public Error LastError { get; private set; }

    public AudioReader(string filePath, out Error error) : base(filePath)
    {
        // Blocks until Api_Init has finished, so the native library is initialised before a reader
        // is created.
        Native.ApiInitialisation.Wait();
        LastError = Error.None;
        // A property cannot be passed by ref, so the error goes through a local and is copied back
        // afterwards.
        var err = LastError;
        NativePtr = AudioReader_Create(filePath, ref err, Marshal.GetFunctionPointerForDelegate(Native.LogCallbackDelegate));
        LastError = err;
        error = err;
    }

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
        return AudioReader_PrepareDecoder(NativePtr!.Value);
    }

    public unsafe ulong DecodeFrames(ulong startFrame, uint audioStream, Span<float> buffer, ulong count, out Error error)
    {
        // An empty span returns zero frames and no error without calling the native decoder.
        if(buffer.IsEmpty)
        {
            error = Error.None;
            return 0;
        }
        ulong framesDecoded = 0;
        fixed (float* localPinnedBuffer = &MemoryMarshal.GetReference(buffer))
        {
            var bufferLength = (ulong)buffer.Length;
            // A fixed local cannot be captured by a lambda, so the pointer is copied into an
            // ordinary local first.
            var pinnedBuffer = localPinnedBuffer;
            var audioFramesHandler = new AudioFramesHandler((data, frameCount) =>
            {
                // Example: stereo, 1024 frames, 1500-float buffer gives min(2048, 1500) = 1500
                // samples and 750 frames; each invocation writes from the start of the buffer and
                // replaces framesDecoded rather than adding to it.
                var channelCount = (ulong)Tracks[(int)audioStream].ChannelCount;
                var totalSamples = Math.Min(frameCount * channelCount, bufferLength);
                // The destination size is the whole buffer in bytes, so MemoryCopy throws instead
                // of writing past it.
                Buffer.MemoryCopy(data, pinnedBuffer, bufferLength * sizeof(float), totalSamples * sizeof(float));
                framesDecoded = totalSamples / channelCount;
            });
            error = AudioReader_DecodeFrames(NativePtr!.Value, startFrame, count, audioStream, audioFramesHandler);
            LastError = error;
            return framesDecoded;
        }
    }
}
