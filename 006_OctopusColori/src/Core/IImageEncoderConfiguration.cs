/*
 * Encoder configuration that carries the target codec and the pixel dimensions.
 */
using OpenTK.Mathematics;
using Octopus.Colori.Core.IO.Image;

namespace Octopus.Colori.Core
{
    public interface IImageEncoderConfiguration : IMediaEncoderConfiguration
    {
        Codec Codec { get; }

        Vector2i Dimensions { get; }
    }
}
