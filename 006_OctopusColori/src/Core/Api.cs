using OpenTK.Mathematics;
using System.ComponentModel;
using Color = Octopus.Colori.Core.Maths.Color;

namespace Octopus.Colori.Core
{
    /// <summary>
    /// Abstracts away hardware video decoding
    /// </summary>
    public interface IMediaDecoder
    {
        /// <summary>
        /// Creates a video decoder instance
        /// </summary>
        /// <param name="clip">The associated clip</param>
        /// <returns>A new instance of a video decoder</returns>
        IMediaDecoderInstance CreateInstance(Project.IClip clip);

        /// <summary>
        /// Determines whether a given codec and container are supported for hardware decoding
        /// </summary>
        /// <param name="codec">The video codec</param>
        /// <param name="container">The container format</param>
        /// <returns>True if supported otherwise false</returns>
        bool SupportsCodecContainer(Codec codec, Container container);

        /// <summary>
        /// Blacklist a problem hardware decoder
        /// </summary>
        /// <param name="mediaAccelerator">The problem decoder type</param>
        void BlacklistHardwareDecoder(MediaAccelerator mediaAccelerator);
    }

    /// <summary>
    /// Represents an instance of a media decoder that is able to decode video frames
    /// </summary>
    public interface IMediaDecoderInstance : IDisposable
    {
        /// <summary>
        /// Gets the state of this decoder instance
        /// </summary>
        State State { get; }

        /// <summary>
        /// When the state is <see cref="State.Error"/> this will return the error, otherwise <see cref="Error.Ok"/>
        /// </summary>
        Error LastError { get; }

        /// <summary>
        /// The clip associated with this decoder instance
        /// </summary>
        Project.IClip Clip { get; }
    }

    /// <summary>
    /// Abstracts away the hardware encoder architecture
    /// </summary>
    public interface IMediaEncoder
    {
        /// <summary>
        /// Creates an encoder instance based on the requested path and configuration
        /// </summary>
        /// <param name="path">The output path</param>
        /// <param name="container">The file container</param>
        /// <param name="configuration">The encoder configuration</param>
        /// <param name="computeContext">The GPU context that the encoder shares</param>
        /// <returns>A new instance of an encoder that is ready to write frames to the given path</returns>
        IMediaEncoderInstance CreateInstance(Uri path, Container container, IMediaEncoderConfiguration configuration,
            GPU.Compute.IContext computeContext);

        /// <summary>
        /// Determines whether the given codec and container pairing is supported in this encoder
        /// </summary>
        /// <param name="codec">The video codec</param>
        /// <param name="container">The media container</param>
        /// <returns>True if the pairing is supported otherwise false</returns>
        bool SupportsCodecContainer(Codec codec, Container container);

        /// <summary>
        /// The presets available for a codec type
        /// </summary>
        /// <param name="codec">The codec to query</param>
        /// <returns>A dictionary mapping an option name to a dictionary of presets and their custom option overrides</returns>
        IDictionary<string, IMediaEncoderOption[]> Presets(Codec codec);

        /// <summary>
        /// The complete collection of available options for a given codec
        /// </summary>
        /// <param name="codec">The codec instance</param>
        /// <returns>An array of options</returns>
        IMediaEncoderOption[] Options(Codec codec);
    }

    /// <summary>
    /// A configuration for an encoder
    /// </summary>
    public interface IMediaEncoderConfiguration
    {
        /// <summary>
        /// Clones the encoder configuration
        /// </summary>
        /// <returns>A clone of itself</returns>
        IMediaEncoderConfiguration Clone();

        /// <summary>
        /// A sparse dictionary mapping a media encoder option to a value
        /// </summary>
        IDictionary<string, string> Options { get; }
    }

    /// <summary>
    /// Base for readers. The prepare step is declared on IVideoReader, while the DecoderPrepared
    /// flag and ResetDecoder live here.
    /// </summary>
    public interface IMediaReader : IDisposable
    {
        bool Valid { get; }
        bool Supported { get; }
        Container Container { get; }
        Codec Codec { get; }
        bool DecoderPrepared { get; }
        void ResetDecoder();
    }

    /// <summary>
    /// Represents an encoder instance that writes audio or video to a file or stream
    /// </summary>
    public interface IMediaEncoderInstance : IDisposable
    {
        /// <summary>
        /// When an Error type has been returned this returns the last error value
        /// </summary>
        Error LastError { get; }
    }

    /// <summary>
    /// Represents a media encoder option
    /// </summary>
    public interface IMediaEncoderOption
    {
        /// <summary>
        /// Gets the identifier of this option
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Gets the main label for this option
        /// </summary>
        string Label {get;}

        /// <summary>
        /// Used on the front end to categorize options.
        /// </summary>
        string Category { get; }
        
        /// <summary>
        /// Explains how this option and all its variants (child options) are used
        /// </summary>
        string Description { get; }
    }

    /// <summary>
    /// An option whose value is picked from Choices. Each choice is itself an IMediaEncoderOption
    /// with its own Id, Label and Description.
    /// </summary>
    public interface IMediaEncoderOptionChoice : IMediaEncoderOption
    {
        IMediaEncoderOption[] Choices { get; }
        /// <summary>
        /// Default is an option object rather than a string, while
        /// IMediaEncoderConfiguration.Options holds values as strings.
        /// </summary>
        IMediaEncoderOption Default { get; }
    }

    /// <summary>
    /// A whole-number option bounded by Min and Max. It has no fractional form, and
    /// IMediaEncoderConfiguration.Options can only hold the chosen value as text.
    /// </summary>
    public interface IMediaEncoderOptionNumeric: IMediaEncoderOption
    {
        int Default { get; }
        int Min { get; }
        int Max { get; }
    }

    /// <summary>
    /// Describes a user managed via a remote server
    /// </summary>
    public interface IProfile
    {
        /// <summary>
        /// The unique ID of the user (such as a primary key)
        /// </summary>
        string Id { get; }

        /// <summary>
        /// How the user prefers to be called in conversation (i.e. their public name)
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The user's email address
        /// </summary>
        string Email { get; }

        /// <summary>
        /// An image representing the user (i.e. their profile picture)
        /// </summary>
        Uri Picture { get; }

        /// <summary>
        /// The initials of the user, used when the user doesn't have a profile image
        /// </summary>
        string Initials { get; }

        /// <summary>
        /// Synchronize the profile with external server data
        /// </summary>
        /// <param name="account">The account data</param>
        void Sync(Server.Api.AccountResponse account);
    }

    /// <summary>
    /// A list of recently opened files
    /// </summary>
    public interface IRecentFiles
    {
        /// <summary>
        /// Inserts a new file path to the front of the recently opened list
        /// </summary>
        /// <param name="diskPath">The path to be inserted</param>
        void Add(Uri diskPath);
    }

    /// <summary>
    /// Describes one codec and container pairing and which operations it allows.
    /// </summary>
    public interface ISupportedFormat
    {
        Codec Codec { get; }
        Container Container { get; }
        SupportedFormatOperation Operation { get; }
        /// <summary>
        /// Builds a clip for a disk path under the given license. The path is a plain string here,
        /// while IRecentFiles takes a Uri.
        /// </summary>
        Project.IClip ClipFactory(ILicense license, string diskPath);

        /// <summary>
        /// A key may be absent or may map to null, so lookups have to handle both a missing entry
        /// and a null subscription.
        /// </summary>
        IReadOnlyDictionary<SupportedFormatOperation, Server.Api.Subscription?> RequiredSubscription { get; }
    }

    /// <summary>
    /// Visual settings for the UI. Colours use OpenTK Color4, while timing and easing use TimeSpan
    /// and Avalonia types directly.
    /// </summary>
    public interface ITheme
    {
        /// <summary>
        /// Vector3 rather than Color4, so these two backgrounds carry no alpha.
        /// </summary>
        Vector3 Background { get; }
        Vector3 FullscreenBackground { get; }

        Uri ContinueWithAppleLogo { get; }
        Uri ContinueWithMicrosoftLogo { get; }
        Uri ContinueWithGoogleLogo { get; }

        Color4 BrandForeground { get; }
        Color4 DialogBackground { get; }
        Color4 DialogPositiveButtonText { get; }
        Color4 DialogNegativeButtonBackground { get; }
        Color4 DialogNegativeButtonText { get; }

        Color4 CreditsBackground { get; }
        
        Color4 ZeroCreditsBackground { get; }
        
        Color4 ZeroCreditsText { get; }

        float DisabledOpacity { get; }

        float DefaultPanelGroupHeight { get; }
        float DefaultPanelWidth { get; }
        
        float PanelWidthMax { get; }
        
        float PanelTileSize { get; }
        /// <summary>
        /// Vector4 margins and padding. The type does not name the component order, unlike the menu
        /// Vector2 members further down.
        /// </summary>
        Vector4 PanelHeaderMargin { get; }
        float PanelHeaderHeight { get; }
        Vector4 PanelContentPadding { get; }

        Vector4 PanelFooterMargin { get; }
        float PanelFooterHeight { get; }

        Color4 PanelFullscreenBackground { get; }
        Color4 PanelBackground { get; }
        Color4 PanelContentBackground { get; }
        Color4 PanelHoverBackground { get; }
        float PanelBlur { get; }
        Color4 PanelLabel { get; }
        Color4 PanelSidebarBackground { get; }

        Color4 ScrollbarThumb { get; }
        Color4 ScrollbarThumbHover { get; }

        Color4 TabBackground { get; }
        Color4 ActiveTabBackground { get; }
        Color4 SelectedTabBackground { get; }
        Color4 DragTabBackground { get; }

        Color4 DefaultButtonColor { get; }
        
        Color4 SwitchOnColor { get; }

        Color4 SwitchOffColor { get; }

        Color4 StrongBackground { get; }

        string DefaultFont { get; }
        Color4 StrongTextColor { get; }
        Color4 DefaultTextColor { get; }
        Color4 DefaultSuccessTextColor { get; }
        Color4 DefaultWarningTextColor { get; }
        
        Color4 DefaultErrorTextColor { get; }
        
        Color4 DefaultDisabledTextColor { get; }

        /* SEEK/PLAYER BAR */
        Color4 PlaybackControlsColor { get; }
        Color4 SeekBarBackgroundColor { get; }
        Color4 ProgressBarTextColor { get; }
        
        /* SLIDER */
        Color4 SliderBackgroundColor { get; }
        Color4 SliderHandleColor { get; }
        Color4 SliderHandleStrokeColor { get; }
        Color4 SliderMinimumBackground { get; }
        Color4 SliderMaximumBackground { get; }
        Color4 SliderTickColor { get; }

        Color4 DropDownIconColor { get; }
        Color4 DropDownHoverBackground { get; }

        /// <summary>
        /// Scale multipliers, where a value of 1 leaves the button at its normal size.
        /// </summary>
        float ButtonHoverScale { get; }
        float ButtonPressedScale { get; }

        Color4 TextBoxBackground { get; }
        Color4 TextBoxActiveBackground { get; }
        Color4 TextBoxDisabledBackground { get; }

        TimeSpan PanelTransitionDuration { get; }
        Avalonia.Animation.Easings.Easing PanelTransitionEasing { get; }

        TimeSpan FastTransitionDuration { get; }
        TimeSpan DefaultTransitionDuration { get; }
        Avalonia.Animation.Easings.Easing DefaultTransitionEasing { get; }

        float ContextMenuBorderThickness { get; }
        /// <summary>
        /// Nullable, so consumers need a fallback when no border colour is given.
        /// </summary>
        Color4? ContextMenuBorderColor { get;  }
        Color4 MenuSeparatorColor { get; }
        /// <summary>
        /// Nullable like ContextMenuBorderColor.
        /// </summary>
        Color4? MenuBackgroundColor { get; }

        float MenuSeparatorThickness { get; }

        Vector2 MenuSeparatorMargin { get; }

        float ContextMenuCornerRadius { get; }
        
        // Horizontal | Vertical
        Vector2 MenuItemPadding { get; }

        // Horizontal | Vertical
        Vector2 MenuItemMargin { get; }
        
        float MenuItemCornerRadius { get; }

        Vector2 MenuShadowOffset { get; }
        float MenuShadowOpacity { get; }
        float MenuShadowBlurRadius { get; }
        /// <summary>
        /// An Avalonia.Thickness rather than a Vector4 like the panel margins above.
        /// </summary>
        Avalonia.Thickness MenuShadowMargin { get; }

        Color4 ScopesBackground { get; }
        Color4 ScopesLabelColor { get; }
        Color4 Hyperlink { get; }

        Color4 ColorSwatchShadow { get; }
        float ColorSwatchHoverScale { get; }
    }

    /// <summary>
    /// A user of the application
    /// </summary>
    public interface IUser
    {
        Server.Api.Subscription Subscription { get; }

        /// <summary>
        /// Unsigned, so the credit count can never be negative. CreditsChanged carries the same
        /// type.
        /// </summary>
        uint Credits { get; }

        DateTime CreditsReplenishAt { get; }

        event EventHandler<uint>? CreditsChanged;

        ML.Proxy.IConnection Proxy { get; }

        IProfile Profile { get; }

        event EventHandler<IUser> LoggedOut;

        /// <summary>
        /// Reports its outcome as an Error value.
        /// </summary>
        Task<Error> Sync();

        ML.Language.ISession GenerativeLanguageSession(string model);

        Task<Result<Uri>> GetManageAccountPage();

        Task<Result<Uri>> GetUpgradeAccountPage();

        Task<Result<Uri>> GetCommunityLibraryPage();

        Task<Result<Uri>> CreateCommunityEffect(IApplication application, Correction.ICustomEffect effect,
            Correction.Effects.Library.ControlValueSerialization controlValueSerialization,
            Action<Progress> onProgress, CancellationToken cancellationToken = default);

        Task<bool> Logout(IApplication application, IAuthenticator authenticator);
    }

    /// <summary>
    /// The two Decode overloads differ in who supplies the frame. One returns a frame, while the
    /// other fills a caller-supplied frame and returns only the Error.
    /// </summary>
    public interface IVideoDecoderInstance: IMediaDecoderInstance, IDisposable
    {
        IVideoDecoder Decoder { get; }

        /// <summary>
        /// Decodes a video frame into an image buffer
        /// </summary>
        /// <param name="frameNumber">The requested frame from the input stream</param>
        /// <param name="videoStream">The stream to return the frame for</param>
        /// <param name="context">The compute context for the video frame image buffers</param>
        /// <param name="queue">A compute queue for pcie and gpu transfers</param>
        /// <returns>A video frame (image and associated metadata)</returns>
        Playback.IFrame Decode(ulong frameNumber, uint videoStream, GPU.Compute.IContext context, GPU.Compute.IQueue queue);

        /// <summary>
        /// Decodes a video frame into an image buffer
        /// </summary>
        /// <param name="frameNumber">The requested frame from the input stream</param>
        /// <param name="videoStream">The stream to return the frame for</param>
        /// <param name="frame">The frame to decode into</param>
        /// <param name="context">The compute context for the video frame image buffers</param>
        /// <param name="queue">A compute queue for pcie and gpu transfers</param>
        /// <returns>The error outcome of the decode</returns>
        Error Decode(ulong frameNumber, uint videoStream, Playback.IFrame frame, GPU.Compute.IContext context, GPU.Compute.IQueue queue);
    }

    /// <summary>
    /// Combines video and image encoding. Audio codecs are listed separately because
    /// SupportsCodecContainer pairs a single codec with a container.
    /// </summary>
    public interface IVideoEncoder : IMediaEncoder, IImageEncoder
    {
        IReadOnlyCollection<Codec> SupportedAudioCodecs { get; }
    }

    /// <summary>
    /// Configuration for the video writer instance
    /// </summary>
    public interface IVideoEncoderConfiguration : IMediaEncoderConfiguration
    {
        /// <summary>
        /// Both use the Codec type, so the type alone does not keep an audio codec out of
        /// VideoCodec.
        /// </summary>
        Codec VideoCodec { get; }
        Codec AudioCodec { get; }

        Vector2i Dimensions { get; }
        /// <summary>
        /// A Rational keeps fractional rates exact. For example, 30000/1001 is about 29.97 frames
        /// per second, which a float would only approximate.
        /// </summary>
        Maths.Rational Framerate { get; }
        Maths.Timecode Timecode { get; }

        Correction.GammaSpace GammaSpace { get; }
        Correction.ColorSpace ColorSpace { get; }

        /// <summary>
        /// These are signed ints, unlike the uint stream indices used when encoding.
        /// </summary>
        int AudioRate { get; }
        int AudioChannels { get; }
        GPU.Orientation Orientation { get; }
    }

    /// <summary>
    /// An instance of a video encoder that accepts video frames and audio samples
    /// </summary>
    public interface IVideoEncoderInstance : IMediaEncoderInstance, IDisposable
    {
        IVideoEncoder Encoder { get; }

        /// <summary>
        /// Prepares the encoder for encoding frames and samples
        /// </summary>
        /// <param name="context">The compute context that the encoder should share frames with</param>
        /// <param name="error">The error outcome of the prepare step</param>
        /// <returns>The pixel formats that are supported by this encoder</returns>
        IReadOnlySet<PixelFormat> PrepareEncoder(GPU.Compute.IContext context, out Error error);

        /// <summary>
        /// Encodes a video frame
        /// </summary>
        /// <param name="videoStream">The video stream to encode to</param>
        /// <param name="videoFrame">The video frame to encode</param>
        /// <param name="context">The compute context that the video frame is shared with</param>
        /// <param name="queue">A compute queue for transfering frames across the PCIe bus</param>
        Error EncodeVideo(uint videoStream, Playback.IFrame videoFrame, GPU.Compute.IContext context, GPU.Compute.IQueue queue);

        /// <summary>
        /// Encodes audio samples
        /// </summary>
        /// <param name="audioStream">The audio stream to encode to</param>
        /// <param name="frames">The stream of audio samples to encode</param>
        /// <param name="frameCount">The number of frames to encode</param>
        Error EncodeAudio(uint audioStream, Span<float> frames, ulong frameCount);

        /// <summary>
        /// Finalizes the encoded stream(s)
        /// </summary>
        Error Finalize();
    }

    /// <summary>
    /// Represents a stream of images where time can be used to index a specific image within the sequence
    /// </summary>
    public interface IVideoReader : IImageReader, IMediaReader
    {
        /// <summary>
        /// Duration in seconds is DurationFrames divided by Framerate. For example, 300 frames at
        /// 30/1 is 10 seconds.
        /// </summary>
        Maths.Rational Framerate { get; }
        
        /// <summary>
        /// The total number of frames available in the instance
        /// </summary>
        ulong DurationFrames { get; }
        
        /// <summary>
        /// The timecode of the first frame
        /// </summary>
        Maths.Timecode? StartTimecode { get; }
        
        /// <summary>
        /// Whether or not this format has audio
        /// </summary>
        bool HasAudio { get; }

        int AudioSampleRate { get; }
        int AudioChannels { get; }
        Codec AudioCodec { get; }

        /// <summary>
        /// Prepares the video file for decoding.
        /// 
        /// Image formats may pre-parse information about the file which can be retrieved by
        /// the outside world before calling <see cref="PrepareDecoder"/>, whereas video file formats
        /// may require <see cref="PrepareDecoder"/> to determine this information.
        /// 
        /// </summary>
        /// <returns>The error outcome of the prepare step</returns>
        /// <remarks>
        /// <see cref="PrepareDecoder"/> is called BEFORE <see cref="DecodeVideoFrame"/>
        /// </remarks>
        Error PrepareDecoder(MediaAccelerator mediaAccelerator, uint softwareDecodeThreads, GPU.Compute.IContext context);

        /// <summary>
        /// Unset is the zero value of MediaAccelerator and None is a separate member, so the two
        /// are not interchangeable.
        /// </summary>
        MediaAccelerator HardwareVideoDecoder { get; }

        /// <summary>
        /// Decodes a video frame into an image buffer
        /// </summary>
        /// <param name="frameNumber">The requested frame from the input stream</param>
        /// <param name="videoStream">The stream to return the frame for</param>
        /// <param name="context">The compute context for the video frame image buffers</param>
        /// <param name="queue">A compute queue for pcie and gpu transfers </param>
        /// <returns>A video frame (image and associated metadata)</returns>
        Playback.IFrame DecodeVideoFrame(IO.Video.Metadata videoMetadata, ulong frameNumber, uint videoStream, GPU.Compute.IContext context, GPU.Compute.IQueue queue, out Error error);

        /// <summary>
        /// Decodes a video frame into an image buffer
        /// </summary>
        /// <param name="frameNumber">The requested frame from the input stream</param>
        /// <param name="videoStream">The stream to return the frame for</param>
        /// <param name="frame">The frame to decode into</param>
        /// <param name="context">The compute context for the video frame image buffers</param>
        /// <param name="queue">A compute queue for pcie and gpu transfers </param>
        /// <returns>The error outcome of the decode</returns>
        Error DecodeVideoFrame(ulong frameNumber, uint videoStream, Playback.IFrame frame, GPU.Compute.IContext context, GPU.Compute.IQueue queue);
    }

    /// <summary>
    /// The video and audio encoders are prepared separately, and EncoderPrepared and ResetEncoder
    /// pair with them. EncodeAudioFrames takes interleaved samples with a separate frame count.
    /// With one sample per channel per frame, 1024 stereo frames occupy 2048 floats.
    /// </summary>
    public interface IVideoWriter : IMediaWriter, IDisposable
    {
        MediaAccelerator HardwareVideoEncoder { get; }
        bool EncoderPrepared { get; }

        /// <summary>
        /// Prepares the output writer for encoding
        /// </summary>
        /// <param name="mediaAccelerator">The hardware acceleration type</param>
        /// <param name="softwareEncodeThreads">The number of CPU encoding threads (if no hardware encoder)</param>
        /// <param name="context">The compute context that the encoder shares frames with</param>
        /// <param name="error">The error outcome of the prepare step</param>
        /// <returns>The pixel formats that are supported by the encoder</returns>
        IReadOnlySet<PixelFormat> PrepareVideoEncoder(MediaAccelerator mediaAccelerator, uint softwareEncodeThreads, GPU.Compute.IContext context, out Error error);
        /// <summary>
        /// Takes no accelerator or compute context, unlike PrepareVideoEncoder.
        /// </summary>
        Error PrepareAudioEncoder();

        void ResetEncoder();

        /// <summary>
        /// Writes a video frame to the given stream
        /// </summary>
        /// <param name="videoStream">The video stream</param>
        /// <param name="frame">The frame to write</param>
        /// <param name="queue">command queue</param>
        Error EncodeVideoFrame(uint videoStream, Playback.IFrame frame, GPU.Compute.IContext context, GPU.Compute.IQueue queue);
        
        /// <summary>
        /// Writes a number of audio frames to the given stream
        /// </summary>
        /// <param name="audioStream">The audio stream</param>
        /// <param name="frames">The collection of interleaved frames (f,f,f,f,f,f...)</param>
        /// <param name="frameCount">The number of frames to encode</param>
        Error EncodeAudioFrames(uint audioStream, Span<float> frames, ulong frameCount);

        /// <summary>
        /// Finalizes the writing process
        /// </summary>
        Error Finalize();
    }
    
    /// <summary>
    /// Type of image decoding/encoding acceleration
    /// </summary>
    public enum MediaAccelerator
    {
        /// <summary>
        /// Unset comes first, so it is the value of a zero-initialised field, and None is a
        /// distinct member at the end. Values are implicit, so inserting a member renumbers every
        /// later one.
        /// </summary>
        Unset,
        D3D11VA,
        D3D12VA,
        DXVA2,
        Cuda,
        QuickSyncVideo,
        VaApi,
        VideoToolbox,
        None,
        Amf,
        MediaFoundation,
        /// <summary>
        /// Software decoding and encoding.
        /// </summary>
        Ffmpeg = None,
    }

    /// <summary>
    /// Identifies a stream of a video clip
    /// </summary>
    public enum MediaStream
    {
        /// <summary>
        /// Video is the zero value.
        /// </summary>
        Video,
        Audio
    }

    /// <summary>
    /// Unknown (0) and Unset (1) both name no actual pixel layout, and a zero-initialised field
    /// reads as Unknown.
    /// </summary>
    public enum PixelFormat
    {
        Unknown,
        
        Unset,

        /* RGB */
        
        BGRA8,
        RGBA8,
        RGBA16,

        /* YUV 4:2:0 SEMIPLANAR */
        P010,
        NV12, // 8-bit only

        /* YUV 4:2:2 / 4:4:4 */
        Y210,
        P210,
        Y416,
        P416,
        V216,

        /* YUV PLANAR */
        YUV420P,
        YUV422P,
        YUV420P10,
        YUV422P10,
        YUV444P12,

        /* RGB FLOAT (intermediate publish formats) */
        RGBA16F,
        RGBA32F,
        Rgb16 = RGBA16,
        rgbaf16 = RGBA16F,
        Rgb32F = RGBA32F,
        rgbaf32 = RGBA32F,
    }

    public enum SocialAccount
    {
        Apple,
        
        Google,
        
        Microsoft
    }

    /// <summary>
    /// Loading is the zero value. The Playback namespace declares its own State, and inside that
    /// namespace the bare name binds to that enum instead.
    /// </summary>
    public enum State
    {
        /// <summary> A new instance of the decoder </summary>
        Loading,

        /// <summary> The file has been loaded, but no decoding has started </summary>
        Loaded,

        /// <summary> Decoding has started </summary>
        Streaming,

        /// <summary> An error has occurred during load/stream </summary>
        Error,
    }
    
    /// <summary>
    /// The kind of Operation that requires us to check if we can use this codec
    /// </summary>
    public enum SupportedFormatOperation
    {
        /// <summary>
        /// The operation of importing a file
        /// </summary>
        Read,

        /// <summary>
        /// The operation of exporting a file
        /// </summary>
        ReadAndWrite,

        Import = Read,
        Export = ReadAndWrite,
        Write = ReadAndWrite,
        Encode = ReadAndWrite,
    }
}
