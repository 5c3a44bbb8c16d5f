using Octopus.Colori.Core;
using Octopus.Colori.Core.IO;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Project;
using State = Octopus.Colori.Core.State;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.Core.Timeline;

namespace Octopus.Colori.Media;

/// <summary>
/// Runtime instance that decodes image frames for a clip.
/// </summary>
public sealed class ImageDecoderInstance : IImageDecoderInstance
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
    public IImageDecoder Decoder { get; private set; }

    /// <summary>
    /// Gets or sets the license used to obtain media readers.
    /// </summary>
    private ILicense License { get; set; }

    /// <summary>
    /// Gets or sets the reader used for decoding.
    /// </summary>
    private IImageReader? Reader { get; set; }

    /// <summary>
    /// Creates a new instance of <see cref="ImageDecoderInstance"/>.
    /// </summary>
    /// <param name="decoder">Parent decoder that created this instance.</param>
    /// <param name="clip">Clip to decode.</param>
    public ImageDecoderInstance(ImageDecoder decoder, IClip clip, ILicense license)
    {
        License = license;
        Decoder = decoder;
        Clip = clip;
        State = State.Loading;
        LastError = Error.None;
    }

    /// <inheritdoc/>
    public Error Decode(IFrame frame, IQueue queue)
    {
        // Checked first because PrepareDecoder passes DiskPath to the reader factory assuming it
        // is set.
        if (Clip.DiskPath == null)
        {
            LastError = Error.NoSuchFileOrDirectory;
            return LastError;
        }
        LastError = PrepareDecoder();

        // Reader can be null with no recorded error when the factory result was not an image
        // reader.
        if (LastError.IsError() || Reader == null)
        {
            return LastError;
        }

        // Decoded output goes into the caller-supplied frame; only the error comes back.
        LastError = Reader.Decode(frame, queue);
        return LastError;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (Reader != null)
        {
            Reader.Dispose();
            // Nulling the reader makes the next Decode open and prepare a new one.
            Reader = null;
        }
    }

    /// <summary>
    /// Ensures the lazily-created reader has been prepared.
    /// </summary>
    /// <returns>The resulting decoder error state.</returns>
    private Error PrepareDecoder()
    {
        if (Reader == null)
        {
            // Unlike audio, the factory is selected by container alone.
            var readerFunc = License.ReaderFactory(Clip.Container);
            if (readerFunc == null)
            {
                LastError = Error.UnrecognizedContainer;
                return LastError;
            }
            var decoder = readerFunc(Clip.DiskPath!);
            if (decoder.Error.IsError())
            {
                LastError = decoder.Error;
                return LastError;
            }
            Reader = decoder.Value as IImageReader;
            // A non-image reader is rejected with UnrecognizedContainer but LastError is not set
            // here; the caller assigns it from the return value.
            if (Reader == null)
            {
                return Error.UnrecognizedContainer;
            }
        }

        // Prepare only once; later calls skip straight to decoding.
        if (!Reader.DecoderPrepared)
        {
            LastError = Reader.PrepareDecoder();
            return LastError;
        }

        return Error.None;
    }
}
