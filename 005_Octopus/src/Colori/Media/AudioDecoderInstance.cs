using Octopus.Colori.Audio;
using Octopus.Colori.Core;
using Octopus.Colori.Core.IO;
using Octopus.Colori.Core.Project;
using State = Octopus.Colori.Core.State;
using Octopus.Colori.Core.Timeline;

namespace Octopus.Colori.Media;

/// <summary>
/// Runtime instance that decodes audio for a clip.
/// </summary>
public sealed class AudioDecoderInstance : IAudioDecoderInstance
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
    public IAudioDecoder Decoder { get; private set; }

    /// <summary>
    /// Gets the tracks available from the prepared reader.
    /// </summary>
    public IReadOnlyList<ITrackProperties> Tracks => Reader?.Tracks
        ?? Array.Empty<ITrackProperties>();

    /// <summary>
    /// Gets or sets the license used to obtain media readers.
    /// </summary>
    private ILicense License { get; set; }

    /// <summary>
    /// Backing reader field.
    /// </summary>
    private IAudioReader? reader;

    /// <summary>
    /// Gets the lazily-created audio reader used for decoding.
    /// </summary>
    private IAudioReader? Reader
    {
        get
        {
            // Failures are not cached, so every access after a failure attempts to open the reader
            // again and overwrites LastError.
            if (reader == null)
            {
                // The factory is asked by container and audio stream; a null factory means the
                // container has no audio reader available.
                var readerFunc = License.ReaderFactory(Clip.Container, MediaStream.Audio);
                if (readerFunc == null)
                {
                    LastError = Error.UnrecognizedContainer;
                    return null;
                }
                // DiskPath is assumed non-null here; unlike the image path, nothing checks it
                // before opening.
                var result = readerFunc(Clip.DiskPath!);
                if (result.Error.IsError())
                {
                    LastError = result.Error;
                    return null;
                }
                // If the reader is not an audio reader, this stays null and the next access
                // retries the whole factory lookup and open.
                reader = result.Value as IAudioReader;
            }
            return reader;
        }
    }

    /// <summary>
    /// Creates a new instance of <see cref="AudioDecoderInstance"/>.
    /// </summary>
    /// <param name="decoder">Parent decoder that created this instance.</param>
    /// <param name="clip">Clip to decode.</param>
    public AudioDecoderInstance(AudioDecoder decoder, IClip clip, ILicense license)
    {
        License = license;
        Decoder = decoder;
        Clip = clip;
        State = State.Loading;
        LastError = Error.None;
    }

    /// <inheritdoc/>
    /// <summary>
    /// Decodes up to <paramref name="count"/> PCM frames from the clip starting at
    /// the specified frame number.
    /// </summary>
    /// <remarks>
    /// Lazily initializes the underlying <see cref="IAudioReader"/> via
    /// <see cref="PrepareDecoder"/> before delegating to it. If initialization fails,
    /// returns zero frames and sets <see cref="LastError"/>.
    /// </remarks>
    /// <param name="startFrame">The frame number at which to begin decoding.</param>
    /// <param name="audioStream">The audio stream index to decode from. Zero-based.</param>
    /// <param name="buffer">Buffer to write 32-bit float audio samples into. Must be
    /// at least <c>count × nChannels</c> in length.</param>
    /// <param name="count">The number of frames to decode.</param>
    /// <param name="error">When this method returns, contains the error encountered
    /// during decoding, or <see cref="Error.None"/> on success.</param>
    /// <returns>The number of frames successfully decoded.</returns>
    public ulong DecodeFrames(ulong startFrame, uint audioStream, Span<float> buffer, ulong count, out Error error)
    {
        // PrepareDecoder runs on every call; once the reader reports DecoderPrepared it returns
        // None without further work.
        LastError = PrepareDecoder();
        
        // Reader is rechecked because a failed open leaves it null while LastError may still be
        // None when the cast to IAudioReader failed.
        if (LastError.IsError() || Reader == null)
        {
            error = LastError;
            // Zero frames with an error means nothing was written to the buffer.
            return 0;
        }
        
        var result = Reader.DecodeFrames(startFrame, audioStream, buffer, count, out error);
        // The reader's error, including None on success, replaces any earlier error.
        LastError = error;
        return result;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (reader != null)
        {
            // Clearing the field lets a later call reopen a fresh reader instead of using a
            // disposed one.
            reader.Dispose();
            reader = null;
        }
    }

    /// <summary>
    /// Ensures the lazily-created reader has been prepared.
    /// </summary>
    /// <returns>The resulting decoder error state.</returns>
    private Error PrepareDecoder()
    {
        // Reading Reader here triggers the lazy open; on failure the getter has already set
        // LastError.
        if (Reader == null)
        {
            return LastError;
        }

        if (!Reader.DecoderPrepared)
        {
            // Preparation runs once; its error is both stored and returned so DecodeFrames sees
            // it.
            LastError = Reader.PrepareDecoder();
            return LastError;
        }

        return Error.None;
    }
}
