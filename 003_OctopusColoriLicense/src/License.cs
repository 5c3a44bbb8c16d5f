using Octopus.Colori.Core;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.Media;
using Octopus.Colori.Server.Api;
using OpenTK.Mathematics;
using Octopus.Colori.ML.Language;

namespace Octopus.Colori.License;
/// <summary>
///     Default implementation of a license.
/// </summary>
public class License : ILicense
{
    /// <summary>
    /// Cache of created decoders, keyed by the pair that first asked for them; one instance may be
    /// stored under several keys.
    /// </summary>
    private Dictionary<Tuple<Codec, Container>, IMediaDecoder> Decoders { get; }
    private Dictionary<Tuple<Codec, Container>, IMediaEncoder> Encoders { get; }
    /// <summary>
    /// Factories keyed by codec and container. Registering the same pair again overwrites the
    /// earlier factory.
    /// </summary>
    private Dictionary<Tuple<Codec, Container>, Func<IMediaDecoder>> RegisteredDecoders { get; }
    private Dictionary<Tuple<Codec, Container>, Func<IMediaEncoder>> RegisteredEncoders { get; }
    /// <summary>
    ///     The current Colori application.
    /// </summary>
    private IApplication Application { get; }
    /// <summary>
    ///     See <see cref="ICorrection"/>.
    /// </summary>
    public ICorrection? Correction { get; private set; }
    /// <summary>
    ///     See <see cref="IReady.IsReady"/>.
    /// </summary>
    public bool IsReady { get; private set; }
    /// <summary>
    ///     See <see cref="IReady.Ready"/>.
    /// </summary>
    public event EventHandler? Ready;
    /// <summary>
    ///     Initialize an instance.
    /// </summary>
    /// <param name="application">
    ///     The current Colori application.
    /// </param>
    public License(IApplication application)
    {
        this.Application = application;
        this.Decoders = new Dictionary<Tuple<Codec, Container>, IMediaDecoder>();
        this.Encoders = new Dictionary<Tuple<Codec, Container>, IMediaEncoder>();
        this.RegisteredDecoders = new Dictionary<Tuple<Codec, Container>, Func<IMediaDecoder>>();
        this.RegisteredEncoders = new Dictionary<Tuple<Codec, Container>, Func<IMediaEncoder>>();

        // Registration order matters when decoders share a pair: the later call wins, so audio
        // overrides video, which overrides image.
        this.RegisterDecoder(ImageDecoder.SupportedContainerCodecs, () => new ImageDecoder(this));
        this.RegisterDecoder(VideoDecoder.SupportedContainerCodecs, () => new VideoDecoder(this));
        this.RegisterDecoder(AudioDecoder.SupportedContainerCodecs, () => new AudioDecoder(this));

        this.RegisterEncoder(AvEncoder.SupportedContainerCodecs, () => new AvEncoder());
        this.RegisterEncoder(ImageEncoder.SupportedContainerCodecs, () => new ImageEncoder());

        // Correction stays null and IsReady false until the application raises this event.
        application.ComputeContextCreated += this.OnComputeContextCreated;
        application.ComputeContextDestroyed += this.OnComputeContextDestroyed;
    }

    public IReadOnlyCollection<GammaSpace> SupportedGammaSpaces => new List<GammaSpace>
    {
        // Display gamma color spaces.
        GammaSpace.Rec709, GammaSpace.Rec2020HLG, GammaSpace.sRGB,
        // Camera log color spaces.
        GammaSpace.LogC3, GammaSpace.Log3G10, GammaSpace.FilmGen5, GammaSpace.SLog3, GammaSpace.CLog2,
        GammaSpace.DLog, GammaSpace.VLog, GammaSpace.NLog, GammaSpace.ACEScct, GammaSpace.FilmGen1
    };

    public IReadOnlyCollection<ISupportedFormat> SupportedFormats
    {
        get
        {
            // Built anew on every read, so each call allocates fresh entries; callers should not
            // rely on reference identity.
            List<ISupportedFormat> formats = new()
            {
                new SupportedImageFormat(Codec.Png, Container.Png, SupportedFormatOperation.Export),
                new SupportedImageFormat(Codec.Jpeg, Container.Jpeg, SupportedFormatOperation.Export),
                new SupportedImageFormat(Codec.WebP, Container.WebP, SupportedFormatOperation.Export),
                new SupportedImageFormat(Codec.Bmp, Container.Bmp, SupportedFormatOperation.Import),
                new SupportedImageFormat(Codec.Gif, Container.Gif, SupportedFormatOperation.Import),
                new SupportedImageFormat(Codec.Tiff, Container.Tiff, SupportedFormatOperation.Import),
                new SupportedImageFormat(Codec.Tiff, Container.Dng, SupportedFormatOperation.Import),
            };

            // Every QuickTime codec is free, ProRes listed first, and PCM is also free in a wave file.
            foreach (Codec codec in Codecs.ProRes.Concat(new[] { Codec.H264, Codec.H265, Codec.AAC, Codec.LPCM }))
                formats.Add(new SupportedVideoFormat(codec, Container.Mov));
            formats.Add(new SupportedVideoFormat(Codec.LPCM, Container.Wav));

            List<Container> mp4 = new()
            {
                Container.Mp4, Container.M4v
            };

            // Each codec here is gated on Pro, giving six entries: three codecs times two
            // containers.
            foreach (Container container in mp4)
            {
                formats.Add(new SupportedVideoFormat(Codec.AAC, container, Subscription.Pro));
                formats.Add(new SupportedVideoFormat(Codec.H264, container, Subscription.Pro));
                formats.Add(new SupportedVideoFormat(Codec.H265, container, Subscription.Pro));
            }

            return formats;
        }
    }

    public IMediaDecoder? FindDecoder(Codec codec, Container container)
    {
        // Linear scan: a cached instance is reused for any pair it reports support for, even if it
        // was cached under a different key.
        foreach (var kv in this.Decoders)
        {
            if (kv.Value.SupportsCodecContainer(codec, container))
                return kv.Value;
        }

        // A factory hit creates one instance and caches it, so later calls reuse it instead of
        // calling the factory again.
        var key = Tuple.Create(codec, container);
        if (this.RegisteredDecoders.TryGetValue(key, out Func<IMediaDecoder>? decoderFactory))
        {
            var dec = decoderFactory();
            this.Decoders[key] = dec;
            return dec;
        }
        else return null;
    }

    public IMediaEncoder? FindEncoder(Codec codec, Container container, IUser? user)
    {
        // Only export entries marked Pro are checked; a pair absent from SupportedFormats is never
        // gated here.
        if (SupportedFormats.
            Where(format => format.Operation == SupportedFormatOperation.Export && format.RequiredSubscription[SupportedFormatOperation.Export] == Subscription.Pro).
            Any(format => format.Codec == codec && format.Container == container))
        {
            // A null user or any subscription other than Pro gets null, the same result as an
            // unsupported pair.
            if (!(user?.Subscription == Subscription.Pro))
                return null;
        }

        foreach (var kv in this.Encoders)
        {
            if (kv.Value.SupportsCodecContainer(codec, container))
                return kv.Value;
        }

        var key = Tuple.Create(codec, container);
        if (this.RegisteredEncoders.TryGetValue(key, out Func<IMediaEncoder>? encoderFactory))
        {
            var enc = encoderFactory();
            this.Encoders[key] = enc;
            return enc;
        }
        else return null;
    }

    /// <summary>
    /// The codec is passed by reference so the caller learns which codec was actually chosen.
    /// </summary>
    public IMediaEncoder? FindBestEncoder(ref Codec codec, Container container, IUser? user)
    {
        var enc = this.FindEncoder(codec, container, user);
        // Falls back once to PCM in the same container; PCM itself is not retried, so there is no
        // second attempt loop.
        if (enc == null && codec.IsVideo() == true && codec != Codec.LPCM)
        {
            codec = Codec.LPCM;
            enc = this.FindEncoder(codec, container, user);
        }
        return enc;
    }

    /// <summary>
    ///     Create a new reader for media with the specified container.
    /// </summary>
    /// <param name="container">
    ///     The container for the media stream.
    /// </param>
    /// <param name="stream">
    ///     Only applies to containers with a single container - audio and video.
    ///     May be <see langword="null"/> to use the first stream/track.
    /// </param>
    /// <returns>
    ///     A factory function that can be used to create
    ///     a <see cref="IMediaReader"/> or <see langword="null"/> when
    ///     no such reader is registered.
    /// </returns>
    public virtual Func<string, Result<IMediaReader>>? ReaderFactory(Container container, MediaStream? stream = null)
    {
        // Each case returns a factory, not a reader; nothing is opened until the factory is called
        // with a path.
        switch (container)
        {
            case Container.Tiff:
            case Container.Dng:
                return (diskPath) =>
                {
                    // The reader constructor reports failure through the error, so the Result
                    // carries the reader alongside whatever error was set.
                    return new Result<IMediaReader>(new ImageReader(diskPath, out Error error), error);
                };
            case Container.Png:
            case Container.Jpeg:
            case Container.WebP:
            case Container.Bmp:
            case Container.Gif:
                return (diskPath) => new Result<IMediaReader>(new SkiaImageReader(diskPath, out Error error), error);
            case Container.Mov:
            case Container.Mp4:
            case Container.M4v:
            case Container.Wav:
                // Shared audio/video containers pick a reader by stream: only an explicit Audio
                // request yields an audio reader; null or any other stream gives a video reader.
                if (stream.HasValue && stream.Value == MediaStream.Audio)
                {
                    return (diskPath) => new Result<IMediaReader>(new AudioReader(diskPath, out Error error), error);
                }
                else return (diskPath) => new Result<IMediaReader>(new VideoReader(diskPath, out Error error), error);
            // Containers not listed have no reader, so callers must handle a null factory.
            default:
                return null;
        }
    }

    public IImageWriter ImageWriterFactory(Codec codec, Vector2i dimensions,
            IDictionary<string, string>? options = null)
        => new ImageWriter(new ImageWriterConfiguration(codec, dimensions, options));

    public ISession CreateGenerativeLanguageSession(string model) => new Colori.ML.OpenAI.Language.ChatGptSession(model);

    /// <summary>
    ///     Compute context was just created and leased to us.
    ///     Initialize <see cref="Correction"/> to an appropriate
    ///     instance.
    /// </summary>
    /// <param name="sender">
    ///     Who sent this event.
    /// </param>
    /// <param name="computeContext">
    ///     The compute context was just leased to us.
    /// </param>
    private void OnComputeContextCreated(object? sender, IContext computeContext)
    {
        // A new Correction replaces any previous one on each creation; the previous is not
        // disposed here.
        this.Correction = new Colori.Correction.Correction(this.Application, computeContext);
        // Ready fires at most once, on the first context, even if contexts are recreated later.
        if (!this.IsReady)
        {
            this.IsReady = true;
            Ready?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>
    ///     Compute context was just destroyed.
    ///     Dispose <see cref="Correction"/>.
    /// </summary>
    /// <param name="sender">
    ///     Who sent this event.
    /// </param>
    /// <param name="computeContext">
    ///     The compute context is about to be destroyed.
    /// </param>
    private void OnComputeContextDestroyed(object? sender, IContext computeContext)
    {
        // Correction is disposed and cleared, but IsReady stays true, so consumers must null-check
        // Correction.
        this.Correction?.Dispose();
        this.Correction = null;
    }

    /// <summary>
    ///     Register a new decoder factory.
    /// </summary>
    /// <param name="supportedContainerCodecs">
    ///     The supported container-codec pairs.
    /// </param>
    /// <param name="decoderFactory">
    ///     A factory function that creates a new instance of a <see cref="IMediaDecoder"/>.
    /// </param>
    private void RegisterDecoder(
        Dictionary<Container, Codec[]> supportedContainerCodecs,
        Func<IMediaDecoder> decoderFactory)
    {
        // Every codec listed under a container becomes its own key, all sharing the same factory.
        foreach (var contCodec in supportedContainerCodecs)
        {
            var cont = contCodec.Key;
            foreach (var cod in contCodec.Value)
            {
                var tuple = Tuple.Create(cod, cont);
                this.RegisteredDecoders[tuple] = decoderFactory;
            }
        }
    }
    /// <summary>
    ///     Register a new encoder factory.
    /// </summary>
    /// <param name="supportedContainerCodecs">
    ///     The supported container-codec pairs.
    /// </param>
    /// <param name="encoderFactory">
    ///     A factory function that creates a new instance of a <see cref="IMediaEncoder"/>.
    /// </param>
    private void RegisterEncoder(
        Dictionary<Container, Codec[]> supportedContainerCodecs,
        Func<IMediaEncoder> encoderFactory)
    {
        foreach (var contCodec in supportedContainerCodecs)
        {
            var cont = contCodec.Key;
            foreach (var cod in contCodec.Value)
            {
                var tuple = Tuple.Create(cod, cont);
                this.RegisteredEncoders[tuple] = encoderFactory;
            }
        }
    }
    /// <summary>
    /// Options default to an empty dictionary so consumers never see null.
    /// </summary>
    private class ImageWriterConfiguration(Codec codec, Vector2i dimensions,
        IDictionary<string, string>? options = null) : IImageEncoderConfiguration
    {
        public Codec Codec { get; } = codec;
        public Vector2i Dimensions { get; } = dimensions;
        public IDictionary<string, string> Options { get; } = options ?? new Dictionary<string, string>();

        /// <summary>
        /// The clone copies Options into a new dictionary, so edits to one do not reach the other.
        /// </summary>
        public IMediaEncoderConfiguration Clone()
            => new ImageWriterConfiguration(this.Codec, this.Dimensions, new Dictionary<string, string>(this.Options));
    }
}
