using Octopus.Colori.Core;
using Octopus.Colori.Core.IO.Video;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Project;
using State = Octopus.Colori.Core.State;
using Octopus.Colori.GPU.Compute;
using System.Diagnostics;
using Octopus.Colori.Core.Timeline;

namespace Octopus.Colori.Media;

/// <summary>
/// Runtime instance that decodes video frames for a clip.
/// </summary>
public sealed class VideoDecoderInstance : IVideoDecoderInstance
{
    /// <summary>
    /// Gets the current instance state.
    /// </summary>
    public State State { get; private set; }

    /// <summary>
    /// Gets the last error encountered by this instance.
    /// </summary>
    public Error LastError { get; private set; }

    /// <summary>
    /// Gets the clip associated with this decoder instance.
    /// </summary>
    public IClip Clip { get; private set; }

    /// <summary>
    /// Gets the parent decoder.
    /// </summary>
    public IVideoDecoder Decoder { get; private set; }

    /// <summary>
    /// Gets or sets the license used to obtain media readers.
    /// </summary>
    private ILicense License { get; set; }

    /// <summary>
    /// Gets or sets the reader used for decoding.
    /// </summary>
    private IVideoReader? Reader { get; set; }

    /// <summary>
    /// Creates a new instance of <see cref="VideoDecoderInstance"/>.
    /// </summary>
    /// <param name="decoder">Parent decoder that created this instance.</param>
    /// <param name="clip">Clip to decode.</param>
    public VideoDecoderInstance(VideoDecoder decoder, IClip clip, ILicense license)
    {
        Decoder = decoder;
        Clip = clip;
        State = State.Loading;
        LastError = Error.None;
        License = license;
    }

    /// <inheritdoc/>
    public IFrame? Decode(ulong frameNumber, uint videoStream, IContext context, IQueue queue)
    {
        LastError = PrepareDecoder(context);
        // Any error, including non-fatal ones, stops decoding before the reader is touched.
        if (LastError != Error.None)
        {
            return null;
        }
        
        // The metadata is assumed to be the image Metadata type; a different type would throw on
        // the null-forgiving dereference.
        var frame = Reader!.DecodeVideoFrame((Clip.Metadata as Metadata)!, frameNumber,
            videoStream, context, queue, out Error error);
        // Only hardware failures are retried; software errors are returned as they are.
        if (error.IsHardwareDecoderError() && Reader.HardwareVideoDecoder.IsHardware())
        {
            // Blacklisting the failing accelerator for this codec format ensures the retry picks a
            // different one, eventually software, which bounds the recursion.
            Decoder.BlacklistHardwareDecoderFormat(
                Reader.HardwareVideoDecoder, (Clip.Metadata as Metadata)!.CodecFormat);
            // Reset so PrepareDecoder prepares again with the next best accelerator.
            Reader.ResetDecoder();
            return Decode(frameNumber, videoStream, context, queue);
        }
        LastError = error;
        return frame;
    }

    /// <inheritdoc/>
    public Error Decode(ulong frameNumber, uint videoStream, IFrame frame, IContext context, IQueue queue)
    {
        LastError = PrepareDecoder(context);
        if (LastError != Error.None)
        {
            return LastError;
        }
        
        LastError = Reader!.DecodeVideoFrame(frameNumber,
            videoStream, frame, context, queue);
        // Same recovery as the other overload: blacklist the format, reset, and decode again.
        if (LastError.IsHardwareDecoderError() && Reader.HardwareVideoDecoder.IsHardware())
        {
            Decoder.BlacklistHardwareDecoderFormat(
                Reader.HardwareVideoDecoder, (Clip.Metadata as Metadata)!.CodecFormat);
            Reader.ResetDecoder();
            return Decode(frameNumber, videoStream, frame, context, queue);
        }
        return LastError;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (Reader != null)
        {
            Reader.Dispose();
            Reader = null;
        }
    }

    /// <summary>
    /// Ensures the lazily-created reader has been prepared.
    /// </summary>
    /// <returns>The resulting decoder error state.</returns>
    private Error PrepareDecoder(IContext context)
    {
        if (Reader == null)
        {
            // A failure leaves Reader null, so the next Decode tries the whole open again.
            var readerFunc = License.ReaderFactory(Clip.Container);
            if (readerFunc == null)
            {
                LastError = Error.UnrecognizedContainer;
                return LastError;
            }
            var readerResult = readerFunc(Clip.DiskPath!);
            if (readerResult.Error.IsError())
            {
                LastError = readerResult.Error;
                return LastError;
            }
            // A reader that is not a video reader leaves Reader null and the next line throws.
            Reader = readerResult.Value as IVideoReader;
        }

        if (!Reader.DecoderPrepared)
        {
            // Capped at six decode threads, e.g. a 16-core machine uses 6 and a 4-core machine
            // uses 4.
            var threadCount = (uint)Math.Min(6, Environment.ProcessorCount);
            var mediaAccelerator = MediaAccelerator.None;
            do
            {
                // Asked again on each pass because the blacklist just changed; Ffmpeg is
                // eventually returned, which ends the loop.
                mediaAccelerator = Decoder.BestHardwareDecoder((Clip.Metadata as Metadata)!);
                LastError = Reader.PrepareDecoder(mediaAccelerator, threadCount, context);

                if (!LastError.IsError())
                {
                    return Error.None;
                }
                else if (LastError.IsHardwareDecoderError())
                {
                    Trace.WriteLine($"Failed to prepare hardware video decoder: {mediaAccelerator}");
                    // Blacklisted for every clip of this decoder, not just this format, since
                    // preparation itself failed.
                    Decoder.BlacklistHardwareDecoder(mediaAccelerator);
                }
                else
                {
                    // Other errors blacklist a hardware accelerator too, so the next pass picks a
                    // different one; the loop ends once this accelerator was Ffmpeg.
                    Trace.WriteLine($"Unexpected error preparing hardware video decoder: {mediaAccelerator}");
                    if (mediaAccelerator != MediaAccelerator.Ffmpeg)
                    {
                        Decoder.BlacklistHardwareDecoder(mediaAccelerator);
                    }
                }
            } while (mediaAccelerator != MediaAccelerator.Ffmpeg);

            // After software preparation also fails, the reader is discarded so a later call
            // starts from a fresh open.
            Reader.Dispose();
            Reader = null;
            return LastError;
        }
        return Error.None;
    }
}
