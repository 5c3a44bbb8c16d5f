using OpenTK.Mathematics;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.IO.Image;
using Octopus.Colori.Core.IO.Video;
using PixelFormat = Octopus.Colori.Core.PixelFormat;
using static Octopus.Colori.Core.Playback.IPlayback;
using GpuImage = Octopus.Colori.GPU.Compute.IImage2D;

namespace Octopus.Colori.Core.Playback
{
    public enum DisplayFrameUpdateReason
    {
        /// <summary>
        /// Due to encode/export/playback
        /// </summary>
        Playback,
        
        /// <summary>
        /// Due to preview (scrubbing) operation
        /// </summary>
        Preview,
        
        /// <summary>
        /// Due to a configuration operation
        /// </summary>
        ConfigurationChanged,
        
        /// <summary>
        /// Due to a change in the correction state
        /// </summary>
        CorrectionChanged
    }

    public enum FrameRequestResult
    {
        Success,
        NoRequests,
        FrameAlreadyComplete,
        FrameAlreadyInProgress,
        ErrorFrameOutOfRange,
        ErrorFramePreviouslyFailed,
        ErrorBufferFull,
        ErrorDecodingFrame,
        ErrorUnknown
    }

    public interface IAudioPlayback: IPlayback, IDisposable
    {
        State State { get; }

        event EventHandler StateChanged;

        void Stop();

        void Prime();
        void Play();
        void Pause();

        void Seek(ulong frame);

        bool IsPlaying { get; }
        bool IsPaused { get; }

        bool Muted { get; set; }
        bool Primed { get; }
    }

    /// <summary>
    /// An image container (one or multiple buffer planes)
    /// </summary>
    public interface IFrame : IDisposable
    {
        /// <summary>
        /// The images containing the underlying pixel data for this frame
        /// </summary>
        GpuImage[] Buffers { get; }

        /// <summary>
        /// The pixel format of this frame
        /// </summary>
        PixelFormat PixelFormat { get; }

        Vector2i Dimensions { get; }

        IFrameMetadata Metadata { get; }

        /// <summary>
        /// When an error state occurs during a frame update this will return the error
        /// </summary>
        Error LastError { get; set; }
        
        /// <summary>
        /// When sync objects are being used external to the Context in which a frame was generated
        /// Possible values as of OpenGL v4.6:
        /// 
        /// GL_ALREADY_SIGNALED
        /// GL_TIMEOUT_EXPIRED
        /// GL_CONDITION_SATISFIED
        /// GL_WAIT_FAILED
        /// </summary>
        nint? ContentsUpdatedEvent { get; set; }

        Error SwapBuffers(IFrame other);

        Color4 ReadPixel(Vector2i coord, GPU.Compute.IQueue computeQueue, Correction.GammaSpace? gammaSpace);
    }

    public interface IFrameMetadata
    {
        Correction.GammaSpace GammaSpace { get; }

        Correction.ColorSpace ColorSpace { get; }
        
        /// <summary>
        /// The only settable member here. CopyFrom is the other way to change metadata.
        /// </summary>
        bool UpsideDown { get; set; }

        GPU.Orientation Orientation { get; }

        void CopyFrom(IFrameMetadata other);
    }

    /// <summary>
    /// Encapsulates what many video/interactive image operations use
    /// </summary>
    /// <remarks>
    /// It is designed for use by video and image playbacks. 
    /// </remarks>
    public interface IImagePlayback : IPlayback, IDisposable
    {
        /// <summary>
        /// The display frame for the user to view
        /// </summary>
        Playback.IFrame DisplayFrame { get; }

        /// <summary>
        /// The display frame without any ops applied
        /// </summary>
        IFrame DisplayFrameUncorrected { get; }

        /// <summary>
        /// Playback has changed the final image
        /// </summary>
        event PlaybackEventHandler DisplayFrameUpdated;
    }

    public interface IMonitor
    {
        /// <summary>
        /// The total region the monitor is expected to draw
        /// </summary>
        Vector2i Dimensions { get; }

        /// <summary>
        /// Which playback should be shown in this monitor
        /// </summary>
        IImagePlayback Source { get; set; }

        event EventHandler<Tuple<IImagePlayback, IImagePlayback>> SourceChanged;
        event EventHandler ImageUpdated;

        /// <summary>
        /// Nullable, unlike IFrame.ReadPixel, so callers must handle a pixel that cannot be read.
        /// </summary>
        Color4? ReadPixel(Vector2i coord);

        Color4? ReadUncorrectedPixel(Vector2i coord);

    }

    public interface IPlayback : IDisposable
    {
        Error Open(Project.IClip clip, ILicense license);

        bool IsOpen { get; }
        
        void Close();

        bool SupportsClip(Project.IClip clip);

        Project.IClip Clip { get; }

        /// <summary>
        /// Declared inside IPlayback. The using static at the top of this file is what lets
        /// IImagePlayback name it unqualified.
        /// </summary>
        public delegate void PlaybackEventHandler(IPlayback playback, EventArgs e);

        event PlaybackEventHandler Opened, Closed;
    }

    public interface IVideoFrameMetadata : IFrameMetadata
    {
        ulong FrameNumber { get; set; }
        Maths.Timecode? Timecode { get; set; }
    }

    public interface IVideoPlayback : IImagePlayback, IPlayback, IDisposable
    {
        ulong FirstFrame { get; }
        ulong LastFrame { get; }

        Maths.Rational Framerate { get; }

        /// <summary>
        /// Nullable, so having no saved pre-seek state is a valid answer.
        /// </summary>
        State? PreSeekState { get; }
        void BeginSeek();
        Error TrySeek(uint frame, bool force = false);
        void EndSeek();

        /* PLAY/PAUSE */
        State State { get; }

        event EventHandler StateChanged;

        void Stop();

        void Play();

        void Pause();

        bool IsPlaying { get; }
        bool IsPaused { get; }
        bool IsSeeking { get; }

        PlaybackVelocity Velocity { get; set; }
        event EventHandler VelocityChanged;

        /// <summary>
        /// presentedFrame is nullable and may differ from requestedFrame. The timecode is passed by
        /// readonly reference.
        /// </summary>
        public delegate void FramePresentationEventHandler(ulong requestedFrame, ulong? presentedFrame, in Maths.Timecode timeCode);

        event FramePresentationEventHandler
            PresentedFrame,
            FrameDropped,
            FrameMissing,
            PresentedSeekFrame;

        bool HasAudio { get; }
        bool Muted { get; set; }
    }

    /// <summary>
    /// The value is the speed multiplier, negative for reverse. There is no zero member and no
    /// backward 1x, so default(PlaybackVelocity) is 0 and names no member.
    /// </summary>
    public enum PlaybackVelocity
    {
        Backward10x = -10,
        Backward5x = -5,
        Backward2x = -2,
        Forward1x = 1,
        Forward2x = 2,
        Forward5x = 5,
        Forward10x = 10,
        Normal = Forward1x
    }

    /// <summary>
    /// Empty is the zero value. Inside this namespace the bare name State binds to this enum, not
    /// to Octopus.Colori.Core.State.
    /// </summary>
    public enum State
    {
        /// <summary>
        /// No data has been buffered, and no audio/video is available to play
        /// </summary>
        Empty,

        /// <summary>
        /// Playback is stopped (common during initialization)
        /// </summary>
        Stopped,

        /// <summary>
        /// Buffering has begun, and some audio/video frames are available
        /// </summary>
        Buffering,

        Playing,
        
        PlayingFromBuffer,

        Paused,

        PausedEnd,
        
        /// <summary>
        /// When the playback is paused on a frame where we we're intending to seek to the 'head' frame
        /// </summary>
        PausedSeeking,

        /// <summary>
        /// Playback has reached the end
        /// </summary>
        End,

        Ready,
        NotReady = Empty,
        ReachedEnd = End
    }

}
