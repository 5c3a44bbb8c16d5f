using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Octopus.Colori.Core.IO.Lut;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Project;
using System.Text.Json;
using Octopus.Colori.Core;
using Octopus.Colori.Correction.Effects;
using System.IO;
using System.Linq;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.GPU;

namespace Octopus.Colori.Correction;

/// <summary>
/// Source colour gamut of a clip; Unknown means none is set or detected.
/// </summary>
public enum ColorSpace {
    Unknown,
    Rec709,
    Rec2020,
    AlexaWideGamut,
    RedWideGamut,
    BlackmagicWideGamut,
    SonySGamut3Cine,
    CanonCinemaGamut,
    DJIDGamut,
    PanasonicVGamut,
    ACESAp1,
    BlackmagicFilmGen1,
    P3
}

// Important: When adding or modifying this, you MUST also modify the Metal header definitions App/Metal/Header.h!
//
public enum GammaSpace {
    /// <summary>
    /// Unknown is minus one so that Rec709 keeps the value zero for the matching Metal definitions.
    /// </summary>
    Unknown = -1,
    Rec709,
    Rec2020HLG,
    sRGB,
    LogC3,
    Log3G10,
    FilmGen5,
    SLog3,
    CLog2,
    DLog,
    VLog,
    NLog,
    ACEScct,
    FilmGen1,
    Video = Rec709,
    Log = Rec709
}

// Important: When changing the order or presence of these enums, don't forget to update keys in stored .pal files!
//
public enum Lut {
    /// <summary>
    /// Stored .pal files key on these ordinals, so new members belong at the end, before Default.
    /// </summary>
    None,
    AppleLogto709,
    LogC3to709,
    Log3G10to709,
    FilmGen1to709,
    FilmGen5to709,
    SLog3to709,
    CLog2to709,
    DLogto709,
    VLogto709,
    NLogto709,
    ACESto709,
    Custom,
    /// <summary>
    /// Default is an alias of None and shares its value; LookupTable of Custom.
    /// </summary>
    Default = None,
    LookupTable = Custom
}

/// <summary>
/// Numeric values index GPU kernels, so the order is fixed and CorrectRgb pins the first at zero.
/// </summary>
public enum Kernel : int {
    // Must match Core.GPU.Metal.Library
    //
    CorrectRgb = 0,
    CorrectLumaChroma,
    CorrectYuv,
    CorrectYuyv,
    CorrectUyvy,
    CorrectUyva,
    TransferRgbToLumaChroma420,
    TransferRgbToYuv420,
    TransferRgbToLumaChroma422,
    TransferRgbToYuv422,
    TransferRgbToUyvy,
    TransferRgbToUyva,
    TransferRgbToLumaChroma444,
    TransferRgbToRgb
}

/// <summary>
/// What a correction is applied for, which Apply uses to choose how to process.
/// </summary>
public enum Intent {
    Playback,
    Publish,
    Lut
}

public enum Program {
    Default,
    LUT,
    Transfer
}

/// <summary>
/// Owns the effect cache and the LUT and effect libraries, and applies correction state to frames
/// on GPU queues.
/// </summary>
public interface ICorrection : IDisposable {
    // The cache for effects.
    //
    IEffectCache EffectCache { get; }

    /// <summary>
    /// LUT library used when resolving built-in and custom lookup tables.
    /// </summary>
    ILutLibrary LutLibrary { get; }
    IEffectLibrary EffectLibrary { get; }

    // The favorited effects (same effects you'll find in the effect library).
    //
    EffectFavorites EffectFavorites { get; }

    // Applies the state to the given image2d, using the 'correct'
    // kernel and given queue. Because this call actually (asynchronously)
    // executes on the queue, it is the responsibility of the caller to not dispose
    // the input or output frames (or the queue) until the queue has completed executing,
    // and the queue to ensure that the correction is also executed on the queue thread provided.
    //
    Error Apply(IImageClip clip, IFrame input, IFrame output,
        IQueue queue, Intent intent);
    /// <summary>
    /// Overload taking an explicit state, such as a clone for A/B testing; upsideDown left null
    /// keeps the default orientation.
    /// </summary>
    Error Apply(IImageClip clip, IState correctionState, IFrame input, IFrame output,
        IQueue queue, Intent intent, bool? upsideDown = null);

    // Transfers the pixels from the input frame into the output frame,
    // using the appropriate format conversion kernel.
    //
    Error Transfer(IFrame input, IFrame output, IQueue queue);
    /// <summary>
    /// Lets callers check a format pair before calling Transfer.
    /// </summary>
    bool CanTransfer(PixelFormat inputFormat, PixelFormat outputFormat);

    // Create a 3D LUT from the correction state.
    //
    Result<ILut3D> CreateLut(string title, IState correctionState,
        IQueue? queue = null, int size = 33);

    // Request the AI/ML backend to make a set of (currently animated GIF) preview images
    // for the currently configured shader.
    //
    Task<IReadOnlyDictionary<string, Stream>> GenerateEffectPreviews(ILicense license, ICustomEffect effect,
        IAsyncEnumerable<Tuple<Uri, string>> inputImages, System.Threading.CancellationToken cancellationToken = default);
}
