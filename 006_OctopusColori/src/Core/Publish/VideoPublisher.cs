using OpenTK.Mathematics;
using Octopus.Colori.Core.IO.Video;
using Octopus.Colori.Core.IO.Image;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Playback;
using Rational = Octopus.Colori.Core.Maths.Rational;
using Octopus.Colori.Core.Project;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.Correction;
using System.Diagnostics;
using Octopus.Colori.Audio;
using IContext = Octopus.Colori.GPU.Compute.IContext;

namespace Octopus.Colori.Core.Publish;

/// <summary>
/// Publisher for video clips.  Decodes, corrects, and encodes
/// the clip into the output container and codec specified in the
/// configuration.
/// </summary>
class VideoPublisher: IItemPublisher
{
    #region Private variables

    // Set by Abort() to interrupt publishing
    private volatile bool abort = false;
    #endregion

    #region Public members
    /// <summary>
    /// The clip being published
    /// </summary>
    public IPublishable Item => Clip;

    /// <summary>
    /// Estimated work size for progress tracking, in megapixel-frames
    /// </summary>
    public double WorkSize => 
        (Clip.Metadata is IO.Video.Metadata metadata)? metadata.Dimensions.Area() / 1000000.0 * metadata.DurationFrames : 0.0;
    #endregion

    #region Events
    /// <summary>
    /// Raised when publishing starts
    /// </summary>
    public event EventHandler? Started;

    /// <summary>
    /// Raised when publishing progress is updated
    /// </summary>
    public event EventHandler<Progress>? Progressed;

    /// <summary>
    /// Raised when publishing completes successfully.  Sent with output URI
    /// </summary>
    public event EventHandler<Uri>? Completed;

    /// <summary>
    /// Raised when publishing fails.  Sent with error code and optional message
    /// </summary>
    public event EventHandler<Tuple<Error, string>>? Failed;
    #endregion

    #region Private properties
    // Video clip being published
    private VideoClip Clip { get; }

    // Deep copy of clip correction state at publish start
    private IState CorrectionState { get; }
    #endregion

    #region Constructors
    // Constructor
    internal VideoPublisher(VideoClip clip)
    {
        // Store args
        Clip = clip;

        // Preserve correction state
        CorrectionState = clip.CorrectionState.Clone();
    }
    #endregion

    #region Public methods
    /// <summary>
    /// Determines the output path for this publisher
    /// </summary>
    /// <param name="license">Colori license</param>
    /// <param name="configuration">Publishing configuration</param>
    /// <returns>File path for published output</returns>
    public Uri OutputPath(ILicense license, IConfiguration configuration)
    {
        // The license is not consulted here; only the configuration and clip decide the path, so
        // the path shown before publishing matches the one Publish writes to.
        return DetermineOutputPath(configuration, out _, out _);
    }

    /// <summary>
    /// Determines the output path and container for this publisher
    /// </summary>
    /// <param name="configuration">Publishing configuration</param>
    /// <param name="outputContainer">Determined output container</param>
    /// <param name="outputFileName">Determined output file name without extension</param>
    /// <returns>File path for published output</returns>
    private Uri DetermineOutputPath(IConfiguration configuration, out Core.Container outputContainer, out string outputFileName)
    {
        // The configured container is used only when both codec and container are set; if either
        // is Unknown the source container is kept, so a codec is never paired with a container
        // chosen independently of it.
        outputContainer =
            configuration.VideoCodec == Codec.Unknown ||
            configuration.VideoContainer == Container.Unknown
            ? Clip.Container
            : configuration.VideoContainer;
        // Falls back to the clip's disk path when no filename is configured; the directory part is
        // discarded below, so only the base name matters.
        outputFileName =
            string.IsNullOrEmpty(configuration.Filename)
            ? Clip.DiskPath!
            : configuration.Filename;
        // Both sources may be empty (a clip with no disk path and no configured name), which would
        // otherwise yield a file named only by its extension.
        if (string.IsNullOrEmpty(outputFileName))
        {
            throw new System.IO.InvalidDataException("Output filename must be specified either in configuration or as clip disk path");
        }
        
        // The source extension is replaced with the first extension of the output container, e.g.
        // "shot01.mov" published to another container takes that container's primary extension.
        outputFileName =
            Path.GetFileNameWithoutExtension(outputFileName) +
            outputContainer.Extension().First();

        // Output always goes to the configured output folder, never beside the source, even when
        // the name came from the clip's disk path.
        return new Uri(
                Path.Combine(
                    configuration.VideoOutputFolder.LocalPath,
                    outputFileName));
    }

    /// <summary>
    /// Runs synchronously on the caller's thread; Abort may be called from another thread and is
    /// checked once before starting and then after each encoded video frame.
    /// </summary>
    public void Publish(ILicense license, IUser user, IConfiguration configuration, IContext computeContext)
    {
        // Handle already aborted
        if (abort)
        {
            // An abort requested before publishing began still reports Failed with Aborted, so
            // listeners always receive exactly one terminal event per Publish call.
            Clip.PublishState = State.Failed;
            Failed?.Invoke(this, Tuple.Create<Error, string>(Error.Aborted, "Publish cancelled"));
            return;
        }

        // Start publishing
        Clip.PublishState = State.InProgress;
        // Progress is reset before Started is raised so handlers reading Clip.PublishProgress see
        // zero, not a value left from an earlier publish.
        Clip.PublishProgress = new Progress(0.0f, null, null);
        Started?.Invoke(this, EventArgs.Empty);

        // Report initial progress
        Progressed?.Invoke(this, Clip.PublishProgress);

        // Decoded source frame
        IFrame? decodedFrame = null;
        // Every failure inside this block becomes a Failed event and a Failed state; exceptions
        // never escape Publish.
        try
        {
            // Validate clip metadata
            if (Clip.Metadata is not IO.Video.Metadata sourceMetadata)
            {
                // The message is reported through Failed as UnknownError, since only
                // ExceptionWithError carries a specific error code.
                throw new NullReferenceException("Clip metadata is not available or invalid");
            }

            // Determine output path and container
            var outputPath = DetermineOutputPath(configuration, out var outputContainer, out var finalFilename);

            // Find the best encoder
            var videoCodec = configuration.VideoCodec == Codec.Unknown ? sourceMetadata.Codec : configuration.VideoCodec;
            // The codec is passed by reference and may be replaced by the license with the codec
            // the found encoder actually produces; the encoder configuration below uses the
            // updated value.
            if (license.FindBestEncoder(ref videoCodec, outputContainer, user) is not IVideoEncoder videoEncoder)
            {
                throw new NotSupportedException($"No video encoder found for {videoCodec} codec with {outputContainer} container");
            }
            // Audio is only carried when the source has an audio track; Unset then disables audio
            // decoding and the audio loop entirely. An unspecified audio codec keeps the source's.
            var audioCodec = sourceMetadata.AudioCodec.IsAudio() ? configuration.AudioCodec == Codec.Unknown ? sourceMetadata.AudioCodec : configuration.AudioCodec : Codec.Unset;

            // Construct encoder configuration
            var encoderConfiguration = new EncoderConfiguration
            {
                VideoCodec = videoCodec,
                AudioCodec = audioCodec,
                Dimensions = Extensions.Apply(configuration.Resize, sourceMetadata.Dimensions, configuration.ResizeWidth, configuration.ResizeHeight),
                Framerate = Clip.PlaybackRate ?? sourceMetadata.Framerate,
                Timecode = sourceMetadata.StartTimecode ?? default,
                AudioRate = AudioRate(sourceMetadata),
                AudioChannels = sourceMetadata.ChannelCount,
                Orientation = sourceMetadata.Orientation,
                ColorSpace = sourceMetadata.ColorSpace == ColorSpace.Rec2020 ? ColorSpace.Rec2020 : ColorSpace.Rec709,
                GammaSpace = sourceMetadata.GammaSpace == GammaSpace.Rec2020HLG ? GammaSpace.Rec2020HLG : GammaSpace.Log
            };

            // Apply video encoder options to encoder configuration based on source
            if (configuration.VideoCodec == Codec.Unknown)
            {
                // With no codec chosen the source codec is reused, so options are derived from the
                // source (e.g. HEVC profile) instead of from the quality preset.
                MatchSourceVideoEncoderOptions(
                    videoEncoder,
                    sourceMetadata,
                    configuration,
                    encoderConfiguration);
            }
            else
            {
                // An explicit codec uses the named quality preset, or the Default preset plus
                // custom options.
                ApplyVideoEncoderOptions(
                    videoEncoder,
                    videoCodec,
                    configuration,
                    encoderConfiguration);
            }

            // Create video encoder instance
            var encoderInstance = videoEncoder.CreateInstance(outputPath, outputContainer, encoderConfiguration, computeContext);
            // Disposed at the end of Publish on every path, including failures, after the decoders
            // declared later are disposed.
            using var _=encoderInstance;
            // CreateInstance may return an instance that is not a video encoder instance; it is
            // still disposed through the using above.
            if (encoderInstance is not IVideoEncoderInstance videoEncoderInstance)
            {
                throw new NotSupportedException($"No video encoder found for {encoderConfiguration.VideoCodec} codec with {outputContainer} container");
            }
            // An instance can be returned in a failed state, so LastError must be checked before
            // use.
            if (encoderInstance.LastError.IsError())
            {
                throw new InvalidOperationException($"Failed to create video encoder instance: {encoderInstance.LastError}");
            }

            // Create source video decoder instance
            var videoDecoderInstance = license.FindDecoder(sourceMetadata.Codec, Clip.Container)?.CreateInstance(Clip);
            // Null is allowed here; the using skips it and the check below reports the missing
            // decoder.
            using var __=videoDecoderInstance;
            if (videoDecoderInstance == null || videoDecoderInstance is not IVideoDecoderInstance)
            {
                throw new NotSupportedException($"No video decoder found for {sourceMetadata.Codec} codec with {Clip.Container} container");
            }

            // Create source audio decoder instance
            var audioDecoderInstance = encoderConfiguration.AudioCodec.IsAudio()?license.FindDecoder(sourceMetadata.AudioCodec, Clip.Container)?.CreateInstance(Clip) : null;
            // Null when the output has no audio; only an error when audio was requested but no
            // decoder could be created.
            using var ___=audioDecoderInstance;
            if (audioDecoderInstance == null && encoderConfiguration.AudioCodec.IsAudio())
            {
                throw new NotSupportedException($"No audio decoder found for {sourceMetadata.AudioCodec} codec with {Clip.Container} container");
            }

            // Prepare video encoder with video encoder instance
            var videoEncoderFormats = videoEncoderInstance.PrepareEncoder(computeContext, out var error);
            // The encoder must offer at least one pixel format; the first is taken as its
            // preferred format.
            if (error.IsError() || videoEncoderFormats == null || videoEncoderFormats.Count == 0)
            {
                throw new ExceptionWithError(error, "Failed to prepare video encoder");
            }
            // Frames handed to the encoder are converted to this format by the transfer step.
            var encoderPixelFormat = videoEncoderFormats.First();

            // Create intermediate pixel format based on the source bit depth
            var intermediateFormat = encoderPixelFormat.DataPrecisionBits() > 8 ? PixelFormat.rgbaf32 : PixelFormat.rgbaf16;
            // Checked before the loop so an impossible conversion fails before any frame is
            // decoded or written.
            if (!license.Correction.CanTransfer(intermediateFormat, encoderPixelFormat))
            {
                throw new NotSupportedException($"Unsupported encoder pixel format conversion from {intermediateFormat} to {encoderPixelFormat}");
            }

            // Create frame metadata for transfer
            var transferMetadata = new FrameMetadata(
                encoderConfiguration.GammaSpace,
                encoderConfiguration.ColorSpace,
                Orientation.Normal);

            // Create frame for transfer
            using var transferFrame = new Frame(transferMetadata, encoderPixelFormat, encoderConfiguration.Dimensions, computeContext,
                MemoryDeviceAccess.WriteOnly, MemoryHostAccess.Read);
            // The correction output keeps the source dimensions; any resize happens in the
            // transfer into the encoder-sized frame.
            using var sourceTransferFrame = new Frame(transferMetadata, intermediateFormat, sourceMetadata.Dimensions, computeContext,
                MemoryDeviceAccess.ReadWrite, MemoryHostAccess.Write);

            // Create decode queue
            using var decodeQueue = computeContext.CreateQueue();

            // Track frames decoded and speed for progress reporting
            uint decodedFramesInWindow = 0;
            // Null until the first window of frames completes, so early progress reports carry no
            // speed estimate.
            float? averageSpeed = null;
            double speedSumInWindow = 0;
            var stopwatch = new Stopwatch();

            // Cast decoder instances
            var videoDecoder = (IVideoDecoderInstance)videoDecoderInstance;
            // Null when no audio is decoded; every use below is guarded by
            // sourceAudioFramesRemaining, which is then null.
            var audioDecoder = (IAudioDecoderInstance?)audioDecoderInstance;

            // Track video frames and source audio frames written, and decoded audio data
            ulong videoFrameNumber = 0;
            ulong sourceAudioFrameWritten = 0;
            // Only the first audio track is written; null when there is no audio decoder, which
            // makes the loop's "> 0" test false.
            ulong? sourceAudioFramesRemaining = audioDecoder?.Tracks.FirstOrDefault()?.DurationFrames;
            // Null when the container needs no particular audio chunking; then audio is decoded
            // one video frame's worth at a time without pacing.
            var audioSizeHint = Core.Extensions.AudioChunkSizeHint(outputContainer, encoderConfiguration.VideoCodec, encoderConfiguration.AudioCodec);
            float[] decodedAudioData = [ ];
            ulong decodedAudioFrames = 0;
            if (audioDecoder != null)
            {
                // Size audio buffer to hold at least one video frame of audio, or the container's chunk size
                var framesPerVideoFrame =
                    ((long)sourceMetadata.SampleRate * sourceMetadata.Framerate.Denominator + sourceMetadata.Framerate.Numerator - 1L) /
                    sourceMetadata.Framerate.Numerator;
                // With a chunk hint the buffer covers the larger of one frame and the hinted
                // duration at the output audio rate, e.g. 0.5 s at 48000 Hz gives 24000 frames.
                var bufferFrames = audioSizeHint == null
                    ? framesPerVideoFrame
                    : Math.Max(framesPerVideoFrame, (long)Math.Ceiling(encoderConfiguration.AudioRate * audioSizeHint.Value.TotalSeconds));
                // Capacity in audio frames; the sample buffer below holds that many frames of
                // interleaved channels.
                decodedAudioFrames = (ulong)bufferFrames;
                decodedAudioData = new float[bufferFrames * sourceMetadata.ChannelCount];
            }

            // Continues after the last video frame until audio runs out, so audio longer than
            // video is still written.
            while (videoFrameNumber < sourceMetadata.DurationFrames || sourceAudioFramesRemaining > 0)
            {
                // Each iteration is timed from here, so the measured rate covers decode,
                // correction, transfer and encode.
                stopwatch.Restart();

                // Decode next video frame
                if (videoFrameNumber < sourceMetadata.DurationFrames)
                {
                    // Source decoded video frame
                    if (decodedFrame == null)
                    {
                        // The first decode allocates the frame; later frames decode into it to
                        // avoid reallocating each frame. It is released in the finally block.
                        decodedFrame = videoDecoder.Decode(videoFrameNumber, 0, computeContext, decodeQueue);
                        if (decodedFrame == null)
                        {
                            throw new ExceptionWithError(videoDecoder.LastError, $"Failed to decode frame {videoFrameNumber}");
                        }
                    } 
                    else
                    {
                        // Returns only an error code; the message uses LastError for detail.
                        if (videoDecoder.Decode(videoFrameNumber, 0, decodedFrame, computeContext, decodeQueue).IsError())
                        {
                            throw new ExceptionWithError(videoDecoder.LastError, $"Failed to decode frame {videoFrameNumber}");
                        }
                    }

                    // Apply correction to decoded video frame and transfer to video encoder frame
                    var correctError = license.Correction.Apply(
                        Clip, CorrectionState, decodedFrame, sourceTransferFrame, decodeQueue, Intent.Publish, !decodedFrame.Metadata.UpsideDown);
                    // The last argument flips the output when the decoded frame is not upside
                    // down, to match the encoder's expected orientation.
                    if (correctError.IsError())
                    {
                        throw new ExceptionWithError(correctError, $"Failed to apply correction to frame {videoFrameNumber}");
                    }
                    var transferError = license.Correction.Transfer(sourceTransferFrame, transferFrame, decodeQueue);
                    if (transferError.IsError())
                    {
                        throw new ExceptionWithError(transferError, $"Failed to transfer frame {videoFrameNumber} to encoder format");
                    }

                    // Encode frame through pixel encoder
                    var encodeError = videoEncoderInstance.EncodeVideo(0, transferFrame, computeContext, decodeQueue);
                    if (encodeError.IsError())
                    {
                        throw new ExceptionWithError(encodeError, $"Failed to encode frame {videoFrameNumber}");
                    }

                    // Handle abort
                    if (abort)
                    {
                        // Finalize encoding
                        var finalizeError = videoEncoderInstance.Finalize();
                        // On abort the encoder is finalized so the partial file is closed properly
                        // before Aborted is reported.
                        if (finalizeError.IsError())
                        {
                            throw new ExceptionWithError(finalizeError, "Failed to finalize video encoding");
                        }
                        throw new ExceptionWithError(Error.Aborted, "Publish was cancelled");
                    }

                    // Update the average speed estimate, in megapixels per second
                    speedSumInWindow += encoderConfiguration.Dimensions.Area() / 1000000.0 / stopwatch.Elapsed.TotalSeconds;
                    decodedFramesInWindow++;
                    // Every six frames the window average is blended in with weight 0.25,
                    // smoothing the reported figure.
                    if (decodedFramesInWindow > 5)
                    {
                        averageSpeed = (averageSpeed ?? 0.0f) * 0.75f + (float)(speedSumInWindow / decodedFramesInWindow) * 0.25f;
                        decodedFramesInWindow = 0;
                        speedSumInWindow = 0.0;
                    }

                    // Report progress
                    var progress = new Progress((float)(videoFrameNumber + 1) / sourceMetadata.DurationFrames, null, averageSpeed);
                    // Stored on the clip as well as raised, so observers of the clip see the same
                    // value.
                    Clip.PublishProgress = progress;
                    Progressed?.Invoke(this, progress);
                    // Incremented after the progress report, which therefore shows frames
                    // completed as frameNumber + 1 over duration.
                    videoFrameNumber++;
                }

                // Decode next audio chunk unless audio is already ahead of video
                if (!(audioSizeHint != null && videoFrameNumber < sourceMetadata.DurationFrames &&
                    (double)sourceAudioFrameWritten / sourceMetadata.SampleRate > videoFrameNumber / sourceMetadata.Framerate.ToDouble())
                )
                {
                    // False when there is no audio (null) or after audio was stopped by an error
                    // or end of data.
                    if (sourceAudioFramesRemaining > 0)
                    {
                        // Number of frames to decode
                        var toDecode = Math.Min(sourceAudioFramesRemaining.Value, decodedAudioFrames);

                        // Decode next audio chunk
                        var decoded = audioDecoder!.DecodeFrames(sourceAudioFrameWritten, 0,
                            decodedAudioData, toDecode, out var decodeError);
                        if (decoded > 0 && !decodeError.IsError())
                        {
                            // Write decoded frames to audio encoder
                            var writeError = videoEncoderInstance.EncodeAudio(0, decodedAudioData, decoded);
                            // Counters advance only on a successful write, so a failed chunk is
                            // not counted as written.
                            if (!writeError.IsError())
                            {
                                // Advance counters
                                sourceAudioFramesRemaining -= decoded;
                                sourceAudioFrameWritten += decoded;
                            }
                            else
                            {
                                // Failed to write, stop writing audio
                                sourceAudioFramesRemaining = 0;
                                // An audio failure does not fail the publish; the video continues
                                // without the remaining audio.
                                Trace.WriteLine($"Error encoding audio frame {sourceAudioFrameWritten}: {videoEncoderInstance.LastError}, no more audio will be written");
                            }
                        }
                        else
                        {
                            // No more frames to decode, stop writing audio
                            sourceAudioFramesRemaining = 0;
                            // A zero decode with no error means the track ended earlier than its
                            // stated duration.
                            Trace.WriteLine(decodeError.IsError() ?
                                $"Error decoding audio frames: {decodeError}, no more audio will be written" :
                                $"No more audio frames to decode after audio frame {sourceAudioFrameWritten}");
                        }
                    }
                }
            }

            // Finalize encoding
            var finalError = videoEncoderInstance.Finalize();
            // Also flushes the encoder; an error here fails the publish even though all frames
            // were sent.
            if (finalError.IsError())
            {
                throw new ExceptionWithError(finalError, "Failed to finalize video encoding");
            }

            // Flag success
            Trace.WriteLine($"{Clip.Name} encode to {finalFilename} completed successfully");
            // Set before Completed is raised so handlers see the final state.
            Clip.PublishState = State.Completed;
            Clip.PublishProgress = new Progress(1.0f, null, null);

            // Report completion
            Completed?.Invoke(this, outputPath);
        }
        catch (ExceptionWithError ex)
        {
            Clip.PublishState = State.Failed;
            Failed?.Invoke(this, Tuple.Create(ex.Error, ex.Message));
        }
        catch (Exception ex)
        {
            Clip.PublishState = State.Failed;
            Failed?.Invoke(this, Tuple.Create(Error.UnknownError, ex.Message));
        }
        finally
        {
            // Release frames
            decodedFrame?.Dispose();
        }
    }

    /// <summary>
    /// Abort a publish in progress
    /// </summary>
    public void Abort()
    {
        abort = true;
    }
    #endregion

    #region Private methods
    /// <summary>
    /// Apply video encoder preset options to target encoder configuration
    /// </summary>
    /// <param name="encoder">Encoder being configured</param>
    /// <param name="videoCodec">Video codec being configured</param>
    /// <param name="preset">Encoder preset name</param>
    /// <param name="target">Target encoder configuration to be updated</param>
    /// <returns>True if those options were set</returns>
    private bool ApplyVideoEncoderPreset(IVideoEncoder encoder, Codec videoCodec, string preset, IVideoEncoderConfiguration target)
    {
        // Find preset options
        var presets = encoder.Presets(videoCodec);
        // A missing preset list, name or entry returns false so the caller can fall back.
        if (presets == null || !presets.TryGetValue(preset, out var presetOptions) ||
            presetOptions == null)
        {
            return false;
        }

        // Apply preset options to target configuration
        foreach (var option in presetOptions)
        {
            // Each option takes its preset default; choice options store the choice Id, numeric
            // ones their text form, and other option kinds are skipped.
            if (option is IMediaEncoderOptionChoice optionChoice)
            {
                target.Options[option.Id] = optionChoice.Default.Id;
            }
            else if (option is IMediaEncoderOptionNumeric optionNumeric)
            {
                target.Options[option.Id] = optionNumeric.Default.ToString();
            }
        }

        // Success
        return true;
    }

    /// <summary>
    /// Apply video encoder options from the publishing configuration to target encoder configuration
    /// </summary>
    /// <param name="encoder">Encoder being configured</param>
    /// <param name="videoCodec">Video codec being configured</param>
    /// <param name="publishConfiguration">Publishing configuration</param>
    /// <param name="target">Target encoder configuration to be updated</param>
    private void ApplyVideoEncoderOptions(IVideoEncoder encoder, Codec videoCodec, IConfiguration publishConfiguration, IVideoEncoderConfiguration target)
    {
        // Use the quality preset if one is given and found
        if (!string.IsNullOrEmpty(publishConfiguration.VideoQualityPreset) &&
            ApplyVideoEncoderPreset(encoder, videoCodec, publishConfiguration.VideoQualityPreset, target))
        {
            // A found preset takes precedence and custom quality options are ignored.
            return;
        }

        // Otherwise start from the default preset and apply custom quality options
        ApplyVideoEncoderPreset(encoder, videoCodec, "Default", target);
        // Applied after the Default preset so custom values override the defaults of the same key.
        foreach (var option in publishConfiguration.CustomQuality)
        {
            target.Options[option.Key] = option.Value;
        }
    }

    /// <summary>
    /// Apply video encoder options matching the source media to target encoder configuration
    /// </summary>
    /// <param name="encoder">Encoder being configured</param>
    /// <param name="source">Source video metadata</param>
    /// <param name="publishConfiguration">Publishing configuration</param>
    /// <param name="target">Target encoder configuration to be updated</param>
    private void MatchSourceVideoEncoderOptions(IVideoEncoder encoder, IO.Video.Metadata source, IConfiguration publishConfiguration, IVideoEncoderConfiguration target)
    {
        // Start from the default preset for the source codec
        ApplyVideoEncoderPreset(encoder, source.Codec, "Default", target);

        // For HEVC, pick a profile matching the source chroma format and bit depth
        if (source.Codec == Codec.H265)
        {
            // A profile is chosen only when one matches both the source chroma format and bit
            // depth; otherwise the Default preset's profile stays.
            var profiles = Enum.GetValues<HevcProfile>().Where(p =>
                p.ChromaFormat() == source.CodecFormat.ChromaFormat() &&
                p.BitDepth() == source.CodecFormat.DataPrecisionBits());
            if (profiles.Any())
            {
                // The first matching profile in enum order is used.
                target.Options["profile"] = profiles.First().Id();
            }
        }
    }

    /// <summary>
    /// Determine the output audio sample rate, adjusted for any playback rate override
    /// </summary>
    /// <param name="metadata">Source video metadata</param>
    /// <returns>Output audio sample rate</returns>
    private int AudioRate(IO.Video.Metadata metadata)
    {
        // Scales the sample rate by playback rate over source frame rate so audio duration follows
        // the retimed video, e.g. 48000 Hz from 24 fps played at 30 fps gives 60000.
        if (Clip.PlaybackRate.HasValue)
        {
            // Rounded half away from zero to an integer rate.
            return (int)Math.Round(
                metadata.SampleRate / (metadata.Framerate.ToDouble() / Clip.PlaybackRate.Value.ToDouble()),
                MidpointRounding.AwayFromZero);
        }
        return metadata.SampleRate;
    }
    #endregion

    #region Private classes
    // Encoder configuration used for publishing
    private class EncoderConfiguration : IVideoEncoderConfiguration, IMediaEncoderConfiguration
    {
        /// <summary>
        /// Settable after construction because the license may change the codec during encoder
        /// lookup.
        /// </summary>
        public required Codec VideoCodec { get; set; }

        public required Codec AudioCodec { get; set; }

        public required Vector2i Dimensions { get; init; }

        public required Rational Framerate { get; init; }

        public required Timecode Timecode { get; init; }

        public required GammaSpace GammaSpace { get; init; }

        public required ColorSpace ColorSpace { get; init; }

        public int AudioRate { get; init; }

        public int AudioChannels { get; init; }

        public Orientation Orientation { get; init; }

        /// <summary>
        /// Replaced only in Clone so copies never share the options dictionary.
        /// </summary>
        public IDictionary<string, string> Options { get; private set; }

        // Constructor
        public EncoderConfiguration()
        {
            Options = new Dictionary<string, string>();
        }

        // Copy with independent options
        public IMediaEncoderConfiguration Clone()
        {
            // Shallow copy of the value members; Options is then copied so edits to the clone do
            // not affect this configuration.
            var clone = (EncoderConfiguration)MemberwiseClone();
            clone.Options = new Dictionary<string, string>(Options);
            return clone;
        }
    }
    #endregion
}
