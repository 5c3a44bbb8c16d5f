/*
 * Models a still-image clip whose file must be validated before its metadata can be read. Validate
 * checks that the file exists, finds a container from the extension, opens a reader through the
 * license, and accepts only the PNG codec, storing the reader's container and setting Valid.
 * ReadMetadata requires Valid, reopens a reader with that stored container and builds image
 * metadata. Both methods return early once Valid or Metadata is set, and any exception inside them
 * becomes BadFile.
 */
using System.ComponentModel;
using Octopus.Colori.Core.IO;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Publish;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Core.Project;

public class ImageClip : Clip, IImageClip {
    public Essence Essence => Essence.Still;

    public ImageClip(ILicense license, string diskPath) : base(license, diskPath) {}

    public ImageClip(ILicense license, SerializableImageClip serializable) : base(license, serializable) {}

    /// <summary>
    /// Once Valid is set, later calls return None without touching the file again.
    /// </summary>
    public Error Validate(ILicense license) {
        if (Valid)
            return Error.None;

        // A missing file is reported before any reader is opened and outside the try block.
        if (!System.IO.File.Exists(DiskPath))
            return Error.BadPath;

        try {
            // Check that codec is supported by us
            Container? container = Containers.ForExtension(Path.GetExtension(DiskPath));
            if (container == null)
                return Error.UnsupportedFormat;
				
            // A license that offers no reader for this container reports UnsupportedFormat, the
            // same error as an unknown extension.
            Func<string, Result<IMediaReader>>? readerFactory = license.ReaderFactory(container.Value);
            if (readerFactory == null) {
                return Error.UnsupportedFormat;
            }

            // Errors reported by the factory are passed through unchanged; a successful result's
            // reader is disposed when the try block exits, including on every return.
            Result<IMediaReader> result = readerFactory(DiskPath);
            if (result.Error.IsError()) {
                return result.Error;
            }

            using IMediaReader reader = result.Value!;

            if (!reader.Valid)
                return Error.BadFile;

            // Only PNG validates, no video codec; the container is taken from the reader, not
            // the extension.
            switch (reader.Codec) {
            case Codec.PNG: {
                Container = reader.Container;
                Valid = true;
                return Error.None;
            }
            case Codec.NDI:
            case Codec.DNxHD:
            case Codec.ProRes:
            case Codec.H264:
            default:
                return Error.UnsupportedFormat;
            }
        } catch {
            return Error.BadFile;
        }
    }

    /// <summary>
    /// Returns None right away once metadata has been read, so the reader is opened at most once
    /// per successful read.
    /// </summary>
    public Error ReadMetadata(ILicense license, uint? frame = null) {
        if (Metadata != null)
            return Error.None;

        if (!Valid)
            return Error.ClipNotValidated;

        try {
            Func<string, Result<IMediaReader>>? readerFactory = license.ReaderFactory(this.Container);
            if (readerFactory == null) {
                return Error.UnsupportedFormat;
            }

            Result<IMediaReader> result = readerFactory(DiskPath);
            if (result.Error.IsError()) {
                return result.Error;
            }

            using IMediaReader reader = result.Value!;

            if (!reader.Valid)
                return Error.BadFile;

            Metadata = new IO.Image.Metadata(reader as IImageReader);

            return Error.None;
        } catch {
            return Error.BadFile;
        }
    }

    /// <summary>
    /// Only the compute context is used; the audio and presentation contexts are ignored for
    /// stills.
    /// </summary>
    public IPlayback CreatePlayback(IContext computeContext, Audio.IContext audioContext, SynchronizationContext presentationContext) {
        return new ImagePlayback(computeContext);
    }
    
    public override IItemPublisher CreatePublisher() {
        return new ImagePublisher(this);
    }

    /// <summary>
    /// A clip serializes to exactly one entry, stored under its parent folder's path.
    /// </summary>
    public IReadOnlyCollection<SerializableItem> Serialize(string path) =>
        new[] { new SerializableImageClip(path, this) };
}
