/*
 * Publishes one image clip. It works out the output codec, container and path, then decodes the
 * source on the compute context. It applies the clip's correction into a higher-precision
 * intermediary frame, transfers that into the encoder's pixel format and encodes it. Publish
 * reports through Started, Progressed, Completed and Failed and records state and progress on the
 * clip itself. The correction state comes from a Clone() call at construction, not from the clip
 * at publish time. Abort only sets a flag, which Publish checks before it starts and again just
 * before decoding.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Octopus.Colori.Correction;
using Octopus.Colori.Core.IO.Image;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Project;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using OpenTK.Mathematics;
using DotNext.Collections.Generic;

namespace Octopus.Colori.Core.Publish;

[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local")]
internal class ImagePublisher(ImageClip clip) : IItemPublisher
{
    // Item I/O
    public IPublishable Item => Clip;

    private ImageClip Clip { get; } = clip;

    private IState CorrectionState { get; } = clip.CorrectionState.Clone();

    /// <summary>
    /// Volatile so that a write from Abort on another thread is seen by Publish. The flag is never
    /// cleared, so after an abort every later Publish call on this instance fails at once.
    /// </summary>
    private volatile bool abort;

    // Compute workload size is one unit per megapixel computed
    public double WorkSize
        => Clip.Metadata is not IMetadata metadata
            ? 0
            : metadata.Dimensions.Area() / 1000000.0;

    // Events

    public event EventHandler? Started;
    public event EventHandler<Progress>? Progressed;
    public event EventHandler<Uri>? Completed;
    public event EventHandler<Tuple<Error, string>>? Failed;

    // Public API

    public Uri OutputPath(ILicense license, IConfiguration configuration)
        => DetermineOutputPath(license, configuration, out _, out _, out _);

    /// <summary>
    /// Uses the configured codec, or the source's own codec when the configuration says Unknown. If
    /// the license has no ReadAndWrite image format for that codec, it falls back to WebP. The base
    /// name comes from configuration.Filename or else the clip's disk path, and the container's
    /// first listed extension is appended. For example, a clip at a path ending in shot.tif gives
    /// ImageOutputFolder plus shot and that extension.
    /// </summary>
    private Uri DetermineOutputPath(ILicense license, IConfiguration configuration,
        out Codec outputCodec, out Container outputContainer, out string outputFileName)
    {
        if (Clip.Metadata is not Metadata metadata)
            throw new NullReferenceException("Clip metadata is not available or invalid");
        outputCodec = configuration.ImageCodec == Codec.Unknown ? metadata.Codec : configuration.ImageCodec;
        // C# forbids using an out parameter inside a lambda, so the predicate below captures this
        // local copy instead.
        var outputCodecCopy = outputCodec;
        if (!license.SupportedFormats.OfType<ISupportedImageFormat>().Where(f =>
                    f.Codec == outputCodecCopy && f.Operation == SupportedFormatOperation.ReadAndWrite).Any())
            outputCodec = Codec.WebP; // Falls back to WebP
        outputContainer = outputCodec.DefaultContainer();
        outputFileName = string.IsNullOrEmpty(configuration.Filename) ? Clip.DiskPath : configuration.Filename;
        if (string.IsNullOrEmpty(outputFileName))
            throw new InvalidDataException("Output filename must be specified either in configuration or as clip disk path");
        // GetFileNameWithoutExtension also drops any directory part, so only ImageOutputFolder
        // decides where the file goes.
        outputFileName = Path.GetFileNameWithoutExtension(outputFileName) + outputContainer.Extension().First();
        return new Uri(Path.Combine(configuration.ImageOutputFolder.LocalPath, outputFileName));
    }

    public void Publish(ILicense license, IUser user, IConfiguration configuration, IContext computeContext)
    {
        // An abort requested before this item starts marks it Failed with Error.Aborted and raises
        // no Started event. Publisher's progress treats Failed as finished work, so the item still
        // counts toward the total.
        if (abort)
        {
            Clip.PublishState = State.Failed;
            Failed?.Invoke(this,
                new Tuple<Error, string>(Error.Aborted, "Publish cancelled"));
            return;
        }

        Clip.PublishState = State.InProgress;
        Clip.PublishProgress = new Progress(0);
        Started?.Invoke(this, EventArgs.Empty);
        Progressed?.Invoke(this, Clip.PublishProgress);

        var stopwatch = new Stopwatch();
        stopwatch.Start();

        try
        {
            // Checked again because Publish must report a failure through the Failed event instead
            // of throwing. DetermineOutputPath repeats this check for callers of OutputPath.
            if (Clip.Metadata is not Metadata metadata)
                throw new NullReferenceException("Clip metadata is not available or invalid");

            var outputPath = DetermineOutputPath(license, configuration,
                out var outputCodec,
                out var outputContainer, out var outputFile);

            IImageEncoder imageEncoder =
                license.FindEncoder(outputCodec, outputContainer, user) is not IImageEncoder encoder
                    ? throw new NotSupportedException($"No image encoder found for {outputCodec} codec with {outputContainer} container")
                    : encoder;

            // The encoder works at the resized size from configuration.Resize. The intermediary
            // frame below stays at the source size, and the Transfer step bridges the two.
            var encoderConfiguration = new EncoderConfiguration(
                outputCodec,
                configuration.Resize.Apply(
                    metadata.Dimensions,
                    configuration.ResizeWidth,
                    configuration.ResizeHeight));
            // Options must be in encoderConfiguration before CreateInstance receives it.
            ApplyImageEncoderOptions(imageEncoder, outputCodec, configuration, encoderConfiguration);

            using var encoderInstance = imageEncoder.CreateInstance(outputPath, outputContainer, encoderConfiguration, computeContext);

            if (encoderInstance is not IImageEncoderInstance imageEncoderInstance)
                throw new NotSupportedException($"No image encoder found for {outputCodec} codec with {outputContainer} container");

            if (encoderInstance.LastError.IsError())
                throw new InvalidOperationException($"Failed to create image encoder instance: {encoderInstance.LastError}");

            // The null-conditional call yields null when no decoder is found. The check below
            // turns that into NotSupportedException, and using tolerates a null value.
            using var decoderInstance =
                license.FindDecoder(metadata.Codec, Clip.Container)?.CreateInstance(Clip);

            if (decoderInstance is null || decoderInstance is not IImageDecoderInstance imageDecoderInstance)
                throw new NotSupportedException($"No image decoder found for {metadata.Codec} codec with {Clip.Container} container");

            // Encoder's pixel format may be dynamic, so it's necessary to prepare it before proceeding with the pipeline
            var supportedFormats = imageEncoderInstance.PrepareEncoder(computeContext, out var prepareError);
            // A null or empty format list fails even when prepareError reports no error.
            if (prepareError.IsError() || supportedFormats == null || supportedFormats.Count == 0)
                throw new ExceptionWithError(prepareError, "Failed to prepare image encoder");
            // Only the first format the encoder offers is used.
            var encoderFormat = supportedFormats.First();

            // Intermediary format is always a floating-point or required higher precision format
            // of at least minimum size to capture decoded image exactly
            var intermediaryFormat = encoderFormat.DataPrecisionBits() <= 8 ? PixelFormat.Rgb16 : PixelFormat.Rgb32F;

            // Ensure correction supports transfer to encoder format
            if (!license.Correction.CanTransfer(intermediaryFormat, encoderFormat))
                throw new NotSupportedException($"Unsupported encoder pixel format conversion from " +
                                                $"{intermediaryFormat} to {encoderFormat}");

            // Create pipeline frames

            var pipelineMetadata =
                new FrameMetadata(GammaSpace.sRGB, ColorSpace.Rec709, Orientation.Normal);
            // Three frames hold the pipeline stages: source metadata and size for decoding, source
            // size in the intermediary format for correction, and encoder format at the resized
            // size for encoding.
            using var encoderFrame =
                new Frame(pipelineMetadata, encoderFormat, encoderConfiguration.Dimensions,
                    computeContext, MemoryDeviceAccess.ReadWrite, MemoryHostAccess.Write);
            using var intermediaryFrame =
                new Frame(pipelineMetadata, intermediaryFormat, metadata.Dimensions, computeContext,
                    MemoryDeviceAccess.ReadWrite, MemoryHostAccess.ReadWrite);
            using var decoderFrame = new Frame(metadata, computeContext, MemoryDeviceAccess.ReadWrite,
                MemoryHostAccess.Read);
            // Decode, correction, transfer and encode are all submitted to this one queue.
            using var queue = computeContext.CreateQueue();

            // Decode
            if (abort)
                throw new ExceptionWithError(Error.Aborted, "Publish was cancelled");
            var decodeError = imageDecoderInstance.Decode(decoderFrame, queue);
            if (decodeError.IsError())
                throw new ExceptionWithError(decodeError, "Failed to decode source image");

            // Apply correction on decoded image in intermediary frame format
            var correctionError = license.Correction.Apply(Clip, CorrectionState,
                decoderFrame, intermediaryFrame,
                queue, Intent.Publish, !decoderFrame.Metadata.UpsideDown);
            if (correctionError.IsError())
                throw new ExceptionWithError(correctionError, "Failed to apply correction to image");

            // Transfer intermediary frame to encoder format
            var transferError = license.Correction.Transfer(intermediaryFrame, encoderFrame, queue);
            if (transferError.IsError())
                throw new ExceptionWithError(transferError, "Failed to transfer image to encoder format");

            // Encode
            var encodeError = imageEncoderInstance.Encode(encoderFrame, computeContext,
                queue);
            if (encodeError.IsError())
                throw new ExceptionWithError(encodeError, "Failed to encode image");

            Trace.WriteLine(Clip.Name + " encode to " + outputFile + " completed successfully");

            // Speed is output megapixels per second since Publish began. For example, a 3840x2160
            // output (about 8.29 MP) that takes 2 s gives about 4.15. It is stored only in the
            // clip's final progress.
            var speed = (double)encoderConfiguration.Dimensions.Area() / 1000000 / stopwatch.Elapsed.TotalSeconds;

            Clip.PublishState = State.Completed;
            Clip.PublishProgress = new Progress(1, null, (float)speed);
            Completed?.Invoke(this, outputPath);
        }
        catch (ExceptionWithError exception)
        {
            // ExceptionWithError keeps its own Error code. Any other exception, including the
            // NotSupportedException and NullReferenceException thrown above, is reported as
            // UnknownError with its message.
            Clip.PublishState = State.Failed;
            Failed?.Invoke(this, new Tuple<Error, string>(exception.Error, exception.Message));
        }
        catch (Exception exception)
        {
            Clip.PublishState = State.Failed;
            Failed?.Invoke(this,
                new Tuple<Error, string>(Error.UnknownError, exception.Message));
        }
    }

    public void Abort()
    {
        abort = true;
    }

    // Utility

    private class EncoderConfiguration(Codec codec, Vector2i dimensions) : IImageEncoderConfiguration
    {
        public Codec Codec { get; set; } = codec;
        public Vector2i Dimensions { get; init; } = dimensions;
        public IDictionary<string, string> Options { get; private set; } = new Dictionary<string, string>();
        public IMediaEncoderConfiguration Clone()
        {
            // MemberwiseClone copies Codec and Dimensions. Options gets a new dictionary so the
            // clone's options can change without touching this instance.
            var clone = (EncoderConfiguration)MemberwiseClone();
            clone.Options = new Dictionary<string, string>(Options);
            return clone;
        }
    }

    // Snippets

    private bool ApplyImageEncoderPreset(IImageEncoder encoder, Codec codec, string preset,
        IImageEncoderConfiguration target)
    {
        // Returns false when the encoder has no presets for this codec or none under this name.
        // Otherwise it writes each option's default id or number into target.Options, keyed by
        // option id. Options that are neither choice nor numeric are skipped.
        var presets = encoder.Presets(codec);
        if (presets is null || !presets.TryGetValue(preset, out var options) || options is null)
            return false;
        options.ForEach(option =>
        {
            switch (option)
            {
                case IMediaEncoderOptionChoice choice:
                    target.Options[choice.Id] = choice.Default.Id;
                    break;
                case IMediaEncoderOptionNumeric numeric:
                    target.Options[numeric.Id] = numeric.Default.ToString()!;
                    break;
            }
        });
        return true;
    }

    /// <summary>
    /// A named preset the encoder knows ends the method there, so CustomQuality is then ignored.
    /// Otherwise the "Default" preset, if present, is applied first, and CustomQuality entries then
    /// overwrite any matching keys.
    /// </summary>
    private void ApplyImageEncoderOptions(IImageEncoder encoder, Codec codec, IConfiguration publishConfiguration,
        IImageEncoderConfiguration target)
    {
        if (!string.IsNullOrEmpty(publishConfiguration.VideoQualityPreset) &&
            ApplyImageEncoderPreset(encoder, codec, publishConfiguration.VideoQualityPreset, target))
            return;
        ApplyImageEncoderPreset(encoder, codec, "Default", target);
        foreach (var configuration in publishConfiguration.CustomQuality)
            target.Options[configuration.Key] = configuration.Value;
    }
}
