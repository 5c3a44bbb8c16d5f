/*
 * Describes a still image's size, aspect ratio, orientation, bit depths, codec pixel format,
 * codec, gamma space and color space, all read-only.
 */
using Octopus.Colori.Core.Maths;
using OpenTK.Mathematics;

using Orientation = Octopus.Colori.GPU.Orientation;

namespace Octopus.Colori.Core.IO.Image
{
    public interface IMetadata
    {
        Vector2i Dimensions { get; }

        Rational AspectRatio { get; }

        Orientation Orientation { get; }

        int? BitDepth { get; }

        /// <summary>
        /// Nullable like BitDepth, so callers must handle a missing value.
        /// </summary>
        int? DecodedBitDepth { get; }

        PixelFormat CodecFormat { get; }

        Codec Codec { get; }

        Correction.GammaSpace GammaSpace { get; }

        Correction.ColorSpace ColorSpace { get; }
    }
}
