/*
 * Plays a video clip by pairing a decoder, a frame cache and the license's correction. Each shown
 * frame is rendered from an uncorrected source buffer into an RGBA8 display frame. Open decodes
 * and corrects the first frame and may open a companion audio playback. Play then runs two timers:
 * one asks the cache to decode ahead along requestFrame, and one, started once the cache reports a
 * ready frame, presents frames along displayFrame on the presentation synchronization context.
 * Seeking is a separate mode bracketed by BeginSeek and EndSeek, in which a worker decodes
 * whatever frame TrySeek last queued; every mode writes the shared UncorrectedFrame and
 * DisplayFrame.
 */
using Octopus.Colori.Audio;
using Octopus.Colori.Correction;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.Core.Maths;
using Metadata = Octopus.Colori.Core.IO.Video.Metadata;
using IVideoClip = Octopus.Colori.Core.Project.IVideoClip;

namespace Octopus.Colori.Core.Playback
{
    public class VideoPlayback :
        IVideoPlayback
    {
        public event EventHandler? StateChanged;

        public event IPlayback.PlaybackEventHandler? Opened;

        public event IPlayback.PlaybackEventHandler? Closed;

        public event IPlayback.PlaybackEventHandler? DisplayFrameUpdated;

        public event EventHandler? VelocityChanged;

        /// <summary>
        /// These events receive the frame scheduled for presentation, the frame actually shown
        /// (null when dropped or missing) and the timecode.
        /// </summary>
        public event IVideoPlayback.FramePresentationEventHandler? PresentedFrame;

        public event IVideoPlayback.FramePresentationEventHandler? FrameDropped;

        public event IVideoPlayback.FramePresentationEventHandler? FrameMissing;

        public event IVideoPlayback.FramePresentationEventHandler? PresentedSeekFrame;

        public bool IsOpen
        {
            // Clip is assigned only after every step of Open has succeeded and is cleared in
            // Close, so a failed Open leaves the playback reported as closed.
            get => Clip is not null;
        }

        public IVideoDecoderInstance? DecoderInstance { get; private set; }

        public IFrame? DisplayFrame
        {
            get; private set;
        }

        public IFrame? DisplayFrameUncorrected
        {
            get => UncorrectedFrame;
        }

        public Project.IClip? Clip { get; private set; }

        public ulong FirstFrame
        {
            get => 0;
        }

        public ulong LastFrame
        {
            // Frames are numbered from zero, so a 240-frame clip ends at 239; with no clip open
            // the null-forgiving access throws instead of returning a value.
            get => (Clip?.Metadata as Metadata)!.DurationFrames - 1;
        }

        public Rational Framerate
        {
            get => (Clip?.Metadata as Metadata)!.Framerate;
        }

        /// <summary>
        /// Rate at which both playback timers are created: the clip's own PlaybackRate override
        /// when it is a video clip that sets one, otherwise the source Framerate.
        /// </summary>
        public Rational PlaybackRate
        {
            get
            {
                if (Clip is IVideoClip videoClip)
                {
                    if (videoClip.PlaybackRate.HasValue == true)
                    {
                        return videoClip.PlaybackRate.Value;
                    }
                }

                return Framerate;
            }
        }

        public bool HasAudio { get; private set; } = false;

        public bool IsPlaying
        {
            // Buffering counts as playing, so BeginSeek also pauses a playback that has started
            // but not yet presented its first frame.
            get => State is State.Playing or State.PlayingFromBuffer or State.Buffering;
        }

        public bool IsSeeking
        {
            get => State is State.PausedSeeking;
        }

        public bool IsPaused
        {
            // PausedEnd is reached when Pause finds the display cursor at LastFrame; Play restarts
            // from FirstFrame when resuming forward from it.
            get => State is State.Paused or State.PausedEnd;
        }

        /// <summary>
        /// State saved by BeginSeek so EndSeek can decide whether to resume playback; null outside
        /// a seek.
        /// </summary>
        public State? PreSeekState { get; private set; } = null;

        public State State
        {
            get => state;
            // StateChanged fires only on an actual change, so assigning the current state again
            // raises nothing.
            protected set
            {
                if (state != value)
                {
                    state = value;
                    StateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public PlaybackVelocity Velocity
        {
            get => velocity;
            // DecodeFrame and SchedulePresentFrame read Velocity on every tick, so a change during
            // playback alters the step and direction of both cursors from their next tick.
            set
            {
                if (velocity != value)
                {
                    velocity = value;
                    VelocityChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool Muted
        {
            // Reads false and ignores writes when no audio playback is open.
            get => AudioPlayback?.Muted == true;
            set
            {
                if (AudioPlayback is not null)
                {
                    AudioPlayback.Muted = value;
                }
            }
        }

        /// <summary>
        /// Backing field of State; volatile so that reads made on other threads, such as in timer
        /// and worker callbacks, see the latest written state.
        /// </summary>
        private volatile State state = State.Empty;

        private PlaybackVelocity velocity = PlaybackVelocity.Forward1x;

        private readonly object activeSeekRequestLock = new();

        /// <summary>
        /// One-shot hooks raised on the presentation context just before a frame's outcome event;
        /// Play adds StartAudioPlayback here, and that handler removes itself after its first call.
        /// </summary>
        private IVideoPlayback.FramePresentationEventHandler? ScheduledPresentFrame;

        private Colori.GPU.Compute.IContext? ComputeContext { get; set; } = null;

        private Correction.ICorrection? Correction { get; set; } = null;

        private IFrame? UncorrectedFrame { get; set; }

        private PlaybackTimer? DecodeScheduler { get; set; } = null;

        private PlaybackTimer? PresentScheduler { get; set; } = null;

        private ICache? Cache { get; set; } = null;

        /// <summary>
        /// Set to a quarter second in the constructor and given to the present timer, while the
        /// decode timer is given TimeSpan.Zero.
        /// </summary>
        private TimeSpan BufferDuration { get; set; }

        /// <summary>
        /// Presentation, seek results and creation of the present timer are posted here, so display
        /// updates and events are raised on this context.
        /// </summary>
        private SynchronizationContext PresentationContext { get; set; }

        private uint? activeSeekRequest = null;

        /// <summary>
        /// Frame the seek worker should decode next, or null when nothing is pending. TrySeek sets
        /// it, the worker clears it after decoding, and EndSeekWork clears it; the lock keeps these
        /// reads and writes from interleaving.
        /// </summary>
        private uint? ActiveSeekRequest
        {
            get
            {
                lock (activeSeekRequestLock)
                {
                    return activeSeekRequest;
                }
            }

            set
            {
                lock (activeSeekRequestLock)
                {
                    activeSeekRequest = value;
                }
            }
        }

        private Worker<Error>? SeekWork { get; set; } = null;

        private Colori.Audio.IContext AudioContext { get; set; }

        private IAudioPlayback? AudioPlayback { get; set; } = null;

        /// <summary>
        /// Two playback cursors: requestFrame is the next frame DecodeFrame asks the cache for and
        /// runs ahead, while displayFrame is the next frame SchedulePresentFrame shows. Both are
        /// null when stopped, which Play reads as starting at FirstFrame.
        /// </summary>
        private long? requestFrame = null;

        private long? displayFrame = null;

        private ThreadGuard ThreadGuard { get; }

        public VideoPlayback(Colori.GPU.Compute.IContext computeContext, Colori.Audio.IContext audioContext, SynchronizationContext presentationContext)
        {
            PresentationContext = presentationContext;
            ComputeContext = computeContext;
            AudioContext = audioContext;
            State = State.Empty;
            velocity = PlaybackVelocity.Forward1x;
            ThreadGuard = new ThreadGuard();
            BufferDuration = TimeSpan.FromSeconds(0.25);
        }

        /// <summary>
        /// Tears down in dependency order. Audio goes first, then any running timers via Stop, then
        /// the seek worker, which decodes with DecoderInstance and must finish before the decoder
        /// is disposed. Frames, cache and clip follow, and State becomes Empty before Closed is
        /// raised.
        /// </summary>
        public void Close()
        {
            if (this.AudioPlayback is not null)
            {
                AudioPlayback.Close();
                AudioPlayback.Dispose();
                AudioPlayback = null;
            }

            if (Clip is Project.IImageClip imageClip)
            {
                imageClip.CorrectionState.StateChanged -= OnCorrectionStateChanged;
                imageClip.CorrectionState.TemporaryStateChanged -= OnCorrectionStateChanged;
            }

            if (State != State.Stopped && State != State.Empty)
            {
                Stop();
            }

            EndSeekWork();
            PreSeekState = null;

            if (DecoderInstance is not null)
            {
                DecoderInstance.Dispose();
                DecoderInstance = null;
            }

            if (DisplayFrame is not null)
            {
                DisplayFrame.Dispose();
                DisplayFrame = null;
            }

            if (UncorrectedFrame is not null)
            {
                UncorrectedFrame.Dispose();
                UncorrectedFrame = null;
            }

            if (Cache is not null)
            {
                Cache.Dispose();
                Cache = null;
            }

            Clip = null;
            Correction = null;

            State = State.Empty;

            Closed?.Invoke(this, new EventArgs());

            // HasAudio is cleared only after Closed is raised, so Closed handlers still see the
            // old value.
            HasAudio = false;

            GC.Collect();
        }

        public void Dispose()
        {
            if (IsOpen == true)
            {
                Close();
            }
        }

        /// <summary>
        /// Any open clip is closed first. Checks then run in order: validation, video metadata, a
        /// decoder from the license matching codec and container, and a trial decode of the first
        /// frame; each failure returns its own error and leaves the playback empty.
        /// </summary>
        public Error Open(Project.IClip clip, ILicense license)
        {
            if (IsOpen == true)
            {
                Close();
            }

            var sourceClip = clip as IVideoClip;

            if (clip.Valid == false)
            {
                return Error.ClipNotValidated;
            }

            if (clip.Metadata is not Metadata metadata)
            {
                return Error.BadMetadata;
            }

            // An instance that exists but is not a video decoder is disposed before
            // UnsupportedFormat is returned, so it is not left open.
            var decoderInstance = license.FindDecoder(metadata.Codec, clip.Container)?.CreateInstance(clip);
            if (decoderInstance is null || decoderInstance is not IVideoDecoderInstance)
            {
                decoderInstance?.Dispose();
                return Error.UnsupportedFormat;
            }
            this.DecoderInstance = decoderInstance as IVideoDecoderInstance;

            var firstFrame = FirstFrame;

            if (UncorrectedFrame is not null)
            {
                UncorrectedFrame.Dispose();
            }
            // This first decode allocates UncorrectedFrame; seeking later decodes into it in
            // place, and playback copies cached frames into it.
            UncorrectedFrame = this.DecoderInstance!.Decode(firstFrame, 0, ComputeContext!, ComputeContext!.DefaultQueue);
            if (this.DecoderInstance.LastError != Error.None)
            {
                var error = this.DecoderInstance.LastError;
                this.DecoderInstance.Dispose();
                this.DecoderInstance = null;
                return error;
            }

            if (DisplayFrame is not null)
            {
                DisplayFrame.Dispose();
            }
            // DisplayFrame receives the corrected RGBA8 result and is created with host read
            // access.
            DisplayFrame = new Frame(PixelFormat.RGBA8, metadata, firstFrame, ComputeContext!, MemoryDeviceAccess.ReadWrite, MemoryHostAccess.Read);

            license.Correction.Apply(sourceClip, UncorrectedFrame, DisplayFrame, ComputeContext!.DefaultQueue, Intent.Playback);
            // Metadata is copied after correction so DisplayFrame reports the decoded frame's
            // number and timecode, which TrySeek and EndSeek read back.
            DisplayFrame.Metadata.CopyFrom(UncorrectedFrame.Metadata);

            // HasAudio follows the metadata even when the audio playback fails to open; in that
            // case AudioPlayback is null and every audio call below is skipped.
            if (metadata.HasAudio == true)
            {
                AudioPlayback = new AudioPlayback(AudioContext);
                if (AudioPlayback.Open(clip, license) != Error.None)
                {
                    AudioPlayback.Dispose();
                    AudioPlayback = null;
                }
                HasAudio = true;
            }

            this.Correction = license.Correction;
            this.Clip = clip;
            // Clip and State are set last, so IsOpen turns true only once every step above has
            // succeeded.
            this.State = State.Stopped;

            Opened?.Invoke(this, new EventArgs());
            DisplayFrameUpdated?.Invoke(this, new EventArgs());

            // Permanent and temporary correction edits both re-render the current frame when not
            // playing; see OnCorrectionStateChanged.
            sourceClip!.CorrectionState.StateChanged += OnCorrectionStateChanged;
            sourceClip.CorrectionState.TemporaryStateChanged += OnCorrectionStateChanged;

            return Error.None;
        }

        public bool SupportsClip(Project.IClip clip)
        {
            return clip is IVideoClip;
        }

        /// <summary>
        /// Enters seek mode. The pre-seek state is saved, active playback is paused and cached
        /// frames are cleared, since they belong to the old position. For a single-frame clip no
        /// worker is created, so TrySeek then returns FrameRequestError.
        /// </summary>
        public void BeginSeek()
        {
            PreSeekState = State;

            if (IsPlaying == true)
            {
                Pause();
            }

            if (Cache is not null)
            {
                Cache.Clear();
            }

            State = State.PausedSeeking;

            if (FirstFrame == LastFrame)
            {
                return;
            }

            // Worker body: decodes the pending frame into UncorrectedFrame in place, corrects it
            // into DisplayFrame and posts the update events. A null request makes it return
            // Error.None without decoding.
            var seekWork = (IVideoDecoderInstance decoderInstance) =>
            {
                uint? activeSeekRequest = ActiveSeekRequest;
                if (activeSeekRequest is null)
                {
                    return Error.None;
                }

                var error = decoderInstance!.Decode((ulong)activeSeekRequest, 0, UncorrectedFrame!, ComputeContext!, ComputeContext!.DefaultQueue);
                Correction!.Apply(Clip as Project.IImageClip, UncorrectedFrame!, DisplayFrame!, ComputeContext!.DefaultQueue, Intent.Playback);
                DisplayFrame!.Metadata.CopyFrom(UncorrectedFrame!.Metadata);

                var imageMetadata = DisplayFrame!.Metadata as IVideoFrameMetadata;
                var displayFrameNumber = imageMetadata!.FrameNumber;
                // When the decoder supplies no timecode, one is computed from the frame number.
                var displayFrameTimecode = imageMetadata.Timecode ?? GenerateTimecode(displayFrameNumber);

                var requestedFrame = activeSeekRequest.Value;
                // The request is cleared only after decoding, so EndSeek, which reads
                // ActiveSeekRequest first, still sees the frame in progress as its target.
                ActiveSeekRequest = null;

                // The frame numbers are captured in locals before posting, because DisplayFrame's
                // metadata can be overwritten by a later decode before the posted callback runs.
                PresentationContext.Post(_ =>
                {
                    DisplayFrameUpdated?.Invoke(this, EventArgs.Empty);

                    PresentedSeekFrame?.Invoke(requestedFrame, displayFrameNumber, in displayFrameTimecode);
                }, null);

                return error;
            };

            if (SeekWork is not null)
            {
                SeekWork.Dispose();
            }
            // Any previous worker is disposed before a new one is built around this body and the
            // current decoder.
            SeekWork = new Worker<Error>(seekWork, DecoderInstance, true);
        }

        /// <summary>
        /// Queues a frame for the seek worker. Requests are refused outside seek mode and are
        /// no-ops when that frame is already shown. While the worker is busy, a normal call returns
        /// SeekRequestAlreadyActive, so intermediate requests are dropped rather than queued. With
        /// force the call blocks until the current decode ends, then checks again whether that
        /// decode already produced the frame.
        /// </summary>
        public Error TrySeek(uint frame, bool force = false)
        {
            if (IsSeeking == false || SeekWork is null)
            {
                return Error.FrameRequestError;
            }

            // Cannot seek with only one frame
            if (FirstFrame == LastFrame || (DisplayFrame?.Metadata is VideoFrameMetadata frameMetadata && frameMetadata.FrameNumber == frame))
            {
                return Error.None;
            }

            if (SeekWork.IsBusy == true)
            {
                if (force == false)
                {
                    return Error.SeekRequestAlreadyActive;
                }

                SeekWork.WaitForWork();

                if (DisplayFrame?.Metadata is VideoFrameMetadata metadata && metadata.FrameNumber == frame)
                {
                    return Error.None;
                }
            }

            ActiveSeekRequest = frame;
            // A sleeping worker is resumed so it picks up the new request.
            if (SeekWork.IsSleeping == true)
            {
                SeekWork.Resume();
            }
            return Error.None;
        }

        /// <summary>
        /// Leaves seek mode. The target is the pending request if there is one, otherwise the frame
        /// currently shown, captured before EndSeekWork clears the request. Both cursors are set to
        /// it, so resumed playback, or a later Play from Paused, continues from there.
        /// </summary>
        public void EndSeek()
        {
            var seekFrame = ActiveSeekRequest ?? (uint?)(DisplayFrame?.Metadata as IVideoFrameMetadata)?.FrameNumber;

            EndSeekWork();

            if (seekFrame is null == false)
            {
                requestFrame = seekFrame;
                displayFrame = seekFrame;
            }

            // Playback resumes only if it was running before BeginSeek; otherwise the state
            // becomes Paused, or Stopped for a single-frame clip.
            if (PreSeekState == State.Playing || PreSeekState == State.PlayingFromBuffer || PreSeekState == State.Buffering)
            {
                Play();
            }
            else
            {
                State = FirstFrame == LastFrame ? State.Stopped : State.Paused;
            }
            PreSeekState = null;
        }

        /// <summary>
        /// Waits out an in-flight decode before disposing the worker, since that decode writes into
        /// UncorrectedFrame and DisplayFrame.
        /// </summary>
        private void EndSeekWork()
        {
            if (SeekWork is not null)
            {
                if (SeekWork.IsBusy == true)
                {
                    SeekWork.WaitForWork();
                }

                SeekWork.Dispose();
                SeekWork = null;
                ActiveSeekRequest = null;
            }
        }

        /// <summary>
        /// State is set first so that a timer or posted callback still running sees Stopped and
        /// returns. Timers are then disposed, both cursors cleared so the next Play begins at
        /// FirstFrame, and the cache reset.
        /// </summary>
        public void Stop()
        {
            State = State.Stopped;

            if (AudioPlayback is not null && AudioPlayback.State != State.Stopped)
            {
                AudioPlayback.Stop();
            }

            if (DecodeScheduler is not null)
            {
                DecodeScheduler.Dispose();
                DecodeScheduler = null;
            }

            if (PresentScheduler is not null)
            {
                PresentScheduler.Dispose();
                PresentScheduler = null;
            }

            requestFrame = null;
            displayFrame = null;

            if (Cache is not null)
            {
                Cache.Reset();
            }
        }

        /// <summary>
        /// Does nothing between BeginSeek and EndSeek. The cache is created on the first Play, the
        /// cursors are positioned, audio is primed and seeked, and the decode timer starts in
        /// Buffering. The present timer starts only when the cache reports its first ready frame.
        /// </summary>
        public void Play()
        {
            if (SeekWork is not null)
            {
                return;
            }

            if (this.Cache is null)
            {
                var metadata = Clip!.Metadata as Metadata;
                // Factory for the cache's frame buffers, using UncorrectedFrame's pixel format and
                // the clip metadata, with no device or host access requested.
                var sourceFrame = () =>
                {
                    return new Frame(UncorrectedFrame!.PixelFormat, metadata!, 0, ComputeContext!, MemoryDeviceAccess.NoAccess, MemoryHostAccess.NoAccess);
                };

                Cache = new Cache(ComputeContext!, Clip!, DecoderInstance!, sourceFrame, 1);
            }

            // Playing forward from PausedEnd goes through Stop, so the cursors reset and playback
            // restarts at FirstFrame. In reverse, requestFrame is kept and displayFrame is set to
            // it.
            if (Velocity.IsForward() == true && State == State.PausedEnd)
            {
                Stop();
            }

            // From Paused, requestFrame, which had run ahead of presentation, is pulled back to
            // the frame due to be shown next.
            if (State == State.Paused)
            {
                requestFrame = displayFrame;
            }
            else if (requestFrame is null)
            {
                requestFrame = (long)FirstFrame;
            }
            displayFrame = requestFrame;

            if (this.AudioPlayback is not null)
            {
                if (this.AudioPlayback.Primed == false)
                {
                    this.AudioPlayback.Prime();
                }
                // Audio is positioned now but only started by StartAudioPlayback on the first
                // scheduled presentation, so it does not run while buffering.
                this.AudioPlayback.Seek(VideoFrameToAudioFrame((ulong)(displayFrame ?? 0)));

                ScheduledPresentFrame += StartAudioPlayback;
            }

            Cache.FrameReady += StartPresentScheduler;
            DecodeScheduler = new PlaybackTimer(() => { DecodeFrame(); }, TimeSpan.Zero, PlaybackRate);

            State = State.Buffering;
        }

        /// <summary>
        /// Converts a frame index to an audio sample position through time: frame divided by fps,
        /// times the sample rate, truncated. At 24 fps and 48000 Hz, frame 36 is 1.5 s, giving
        /// 72000. Returns 0 when there is no metadata or the frame rate is not positive.
        /// </summary>
        private ulong VideoFrameToAudioFrame(ulong videoFrame)
        {
            if (Clip?.Metadata is Metadata metadata)
            {
                var frameRate = metadata.Framerate.ToDouble();
                if (frameRate > 0)
                {
                    return (ulong)((videoFrame / frameRate) * metadata.SampleRate);
                }
            }

            return 0;
        }

        /// <summary>
        /// Runs on the first scheduled presentation after Play. If playback is still active, it
        /// re-seeks audio to the frame being presented and starts it. The handler then removes
        /// itself either way.
        /// </summary>
        private void StartAudioPlayback(ulong requestedFrame, ulong? presentedFrame, in Timecode timeCode)
        {
            if (this.AudioPlayback is not null)
            {
                if (IsPlaying)
                {
                    this.AudioPlayback.Seek(VideoFrameToAudioFrame(requestedFrame));
                    this.AudioPlayback.Play();
                }
            }

            ScheduledPresentFrame -= StartAudioPlayback;
        }

        /// <summary>
        /// The work is posted to the presentation context. There the present timer is created only
        /// if none exists and the state is Buffering or PlayingFromBuffer, and Buffering moves to
        /// Playing. The handler also unsubscribes itself there, so later FrameReady events do
        /// nothing.
        /// </summary>
        private void StartPresentScheduler(object? sender, ulong e)
        {
            PresentationContext.Post(_ =>
            {
                if (PresentScheduler == null && (State == State.Buffering || State == State.PlayingFromBuffer))
                {
                    PresentScheduler = new PlaybackTimer(() => { SchedulePresentFrame(); }, BufferDuration, PlaybackRate);
                    if (State == State.Buffering)
                    {
                        State = State.Playing;
                    }
                }

                if (Cache is not null)
                {
                    Cache.FrameReady -= StartPresentScheduler;
                }
            }, null);
        }

        /// <summary>
        /// The state becomes PausedEnd when the display cursor has reached LastFrame; a null cursor
        /// compares false and gives Paused. Timers are disposed and outstanding cache requests
        /// cancelled while both cursors are kept. Cache must exist, so Play must have run since
        /// Open.
        /// </summary>
        public void Pause()
        {
            State = displayFrame >= (long)LastFrame ? State.PausedEnd : State.Paused;

            if (this.AudioPlayback is not null && this.AudioPlayback.IsPlaying == true)
            {
                this.AudioPlayback.Pause();
            }
            if (PresentScheduler is not null)
            {
                PresentScheduler.Dispose();
                PresentScheduler = null;
            }
            if (DecodeScheduler is not null)
            {
                DecodeScheduler.Dispose();
                DecodeScheduler = null;
            }
            Cache!.CancelAllRequests();
        }

        /// <summary>
        /// Decode timer body: asks the cache for requestFrame, then steps the cursor by Velocity,
        /// clamped to the clip range. When the cursor already sits on the last frame (or the first,
        /// in reverse), the state becomes PlayingFromBuffer; the state check then stops further
        /// requests while presentation drains the cache. Example: with a step of 2 and LastFrame
        /// 99, frame 98 is requested and the cursor clamps to 99. The next tick requests 99 and
        /// switches state.
        /// </summary>
        private void DecodeFrame()
        {
            if (State != State.Buffering && State != State.Playing)
            {
                return;
            }

            Cache!.RequestFrame((ulong)requestFrame!);

            // Iterate Request
            if (Velocity.IsForward() == true)
            {
                if (requestFrame >= (long)LastFrame)
                {
                    State = State.PlayingFromBuffer;
                    return;
                }

                if (requestFrame < (long)LastFrame)
                {
                    // The integer value of Velocity is the step added each tick; Math.Min keeps
                    // the cursor from passing LastFrame.
                    requestFrame += (int)Velocity;
                    requestFrame = Math.Min(requestFrame.Value, (long)LastFrame);
                }
            }
            else
            {
                if (requestFrame <= (long)FirstFrame)
                {
                    State = State.PlayingFromBuffer;
                    return;
                }

                if (requestFrame > (long)FirstFrame)
                {
                    // Same step in reverse, with Math.Max holding the cursor at FirstFrame.
                    requestFrame += (int)Velocity;
                    requestFrame = Math.Max(requestFrame.Value, (long)FirstFrame);
                }
            }
        }

        /// <summary>
        /// Absolute difference taken through long, so the subtraction cannot wrap as unsigned
        /// arithmetic would.
        /// </summary>
        private ulong FrameDistance(ulong frame1, ulong frame2)
        {
            return (ulong)Math.Abs((long)frame1 - (long)frame2);
        }

        /// <summary>
        /// Shows frameNumber if the cache has it. Otherwise it falls back to the nearest ready
        /// frame behind it in the play direction, never one ahead. Forward at frame 10 with ready
        /// frames 7, 9 and 12 shows 9; in reverse, 12 is shown. frameMetadata receives the metadata
        /// of the frame actually shown, so its number can differ from frameNumber.
        /// </summary>
        private Error PresentFrame(ulong frameNumber, PlaybackVelocity playbackVelocity, IVideoFrameMetadata? frameMetadata)
        {
            Error result = Error.None;
            var nextFrame = Cache!.RetrieveFrame(frameNumber);

            // If the correct frame is not ready, try the closest
            if (nextFrame == null)
            {
                ulong? closestFrame = null;
                foreach (ulong readyFrame in Cache!.ReadyFrames())
                {
                    if (playbackVelocity.IsForward() && readyFrame > frameNumber)
                    {
                        continue;
                    }

                    if (!playbackVelocity.IsForward() && readyFrame < frameNumber)
                    {
                        continue;
                    }

                    if (closestFrame is null || FrameDistance(frameNumber, readyFrame) < FrameDistance(frameNumber, (ulong)closestFrame))
                    {
                        closestFrame = readyFrame;
                    }
                }
                if (closestFrame is not null)
                {
                    nextFrame = Cache!.RetrieveFrame((ulong)closestFrame);
                }

                // FrameNotReady remains only when nothing is shown; a substitute frame's own
                // LastError replaces it below.
                result = Error.FrameNotReady;
            }

            if (nextFrame is not null)
            {
                UncorrectedFrame!.SwapBuffers(nextFrame);
                UncorrectedFrame.Metadata.CopyFrom(nextFrame.Metadata);

                Correction!.Apply(Clip as Project.IImageClip, UncorrectedFrame!, DisplayFrame!, ComputeContext!.DefaultQueue, Intent.Playback);
                DisplayFrame!.Metadata.CopyFrom(UncorrectedFrame!.Metadata);

                DisplayFrameUpdated?.Invoke(this, new EventArgs());

                if (frameMetadata is not null)
                {
                    frameMetadata.CopyFrom(nextFrame.Metadata);
                }
                result = nextFrame.LastError;
            }
            else
            {
                result = Error.FrameNotReady;
            }

            // Cache entries behind the requested frame in the play direction are reclaimed and
            // their pending requests cancelled, whether or not that exact frame was shown.
            if (playbackVelocity.IsForward())
            {
                Cache!.ReclaimReadyFramesUpTo(frameNumber);
                Cache!.CancelRequestsUpTo(frameNumber);
            }
            else
            {
                Cache!.ReclaimReadyFramesFrom(frameNumber);
                Cache!.CancelRequestsFrom(frameNumber);
            }

            return result;
        }

        /// <summary>
        /// Builds a timecode from the frame's offset from FirstFrame plus the clip's start timecode
        /// counted in frames at Framerate. Drop-frame comes from the start timecode or is left
        /// null. With a start of 01:00:00:00 at 24 fps (86400 frames), frame 10 gives 86410.
        /// </summary>
        private Colori.Core.Maths.Timecode GenerateTimecode(ulong frameNumber)
        {
            var start = frameNumber - FirstFrame;
            bool? dropFrame = null;

            if (Clip?.Metadata is IO.Video.IMetadata metadata)
            {
                if (metadata.StartTimecode is Colori.Core.Maths.Timecode timecode)
                {
                    start += timecode.TotalFrames(Framerate);
                    dropFrame = timecode.DropFrame;
                }
            }

            return new Colori.Core.Maths.Timecode(start, Framerate, dropFrame, true);
        }

        /// <summary>
        /// Present timer body, posted to the presentation context. It presents the frame due at
        /// displayFrame and fires ScheduledPresentFrame. It then raises the outcome event for None,
        /// FrameNotReady or FrameNotPresent; other errors raise none. Finally it advances
        /// displayFrame, and the first presentation moves Buffering to Playing.
        /// </summary>
        private void SchedulePresentFrame()
        {
            PresentationContext.Post(_ =>
            {
                if (State != State.Buffering && State != State.Playing && State != State.PlayingFromBuffer)
                {
                    return;
                }

                var metadata = Clip!.Metadata as Metadata;
                var displayFrameMetadata = new VideoFrameMetadata(metadata!, (ulong)displayFrame!.Value);

                var error = PresentFrame((ulong)displayFrame!.Value, Velocity, displayFrameMetadata);
                var displayFrameTimecode = displayFrameMetadata.Timecode ?? GenerateTimecode(displayFrameMetadata.FrameNumber);
                ScheduledPresentFrame?.Invoke((ulong)displayFrame.Value, displayFrameMetadata.FrameNumber, displayFrameTimecode);
                switch (error)
                {
                    case Error.None:
                        PresentedFrame?.Invoke((ulong)displayFrame.Value, displayFrameMetadata.FrameNumber, displayFrameTimecode);
                        break;

                    case Error.FrameNotReady:
                        FrameDropped?.Invoke((ulong)displayFrame.Value, null, displayFrameTimecode);
                        break;

                    case Error.FrameNotPresent:
                        FrameMissing?.Invoke((ulong)displayFrame.Value, null, displayFrameTimecode);
                        break;
                }

                // At the end, forward playback pauses into PausedEnd, while reverse playback stops
                // and clears the cursors. The following check then fails, because the cursor
                // equals LastFrame or is null, so no step is taken.
                if (Velocity.IsForward() == true)
                {
                    if (displayFrame >= (long)LastFrame)
                    {
                        Pause();
                    }

                    if (displayFrame < (long)LastFrame)
                    {
                        displayFrame += (int)Velocity;
                        displayFrame = Math.Min(displayFrame.Value, (long)LastFrame);
                    }
                }
                else
                {
                    if (displayFrame <= (long)FirstFrame)
                    {
                        Stop();
                    }

                    if (displayFrame > (long)FirstFrame)
                    {
                        displayFrame += (int)Velocity;
                        displayFrame = Math.Max(displayFrame.Value, (long)FirstFrame);
                    }
                }

                if (State == State.Buffering)
                {
                    State = State.Playing;
                }
            }, null);
        }

        /// <summary>
        /// Lets both correction events share one handler.
        /// </summary>
        private void OnCorrectionStateChanged(object? sender, IStateChange change)
        {
            OnCorrectionStateChanged(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Re-renders DisplayFrame from the kept UncorrectedFrame so correction edits show while
        /// stopped, paused or seeking. During Playing and PlayingFromBuffer it returns early, since
        /// PresentFrame corrects each frame it shows.
        /// </summary>
        private void OnCorrectionStateChanged(object? sender, EventArgs e)
        {
            if (State == State.Playing || State == State.PlayingFromBuffer)
            {
                return;
            }

            var imageClip = Clip as Project.IImageClip;

            Correction!.Apply(imageClip, UncorrectedFrame!, DisplayFrame!, ComputeContext!.DefaultQueue, Intent.Playback);
            DisplayFrameUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}
