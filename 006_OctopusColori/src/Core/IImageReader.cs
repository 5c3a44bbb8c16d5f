/*
 * Reads an image source and reports its dimensions, orientation, codec pixel format, gamma and
 * colour space. PrepareDecoder must succeed before Decode writes into a frame on a compute queue.
 */
using System;
using OpenTK.Mathematics;
using Octopus.Colori.Correction;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Core
{
    public interface IImageReader : IMediaReader, IDisposable
    {
        Vector2i Dimensions { get; }

        Orientation Orientation { get; }

        PixelFormat CodecFormat { get; }

        GammaSpace GammaSpace { get; }

        ColorSpace ColorSpace { get; }

        Error PrepareDecoder();

        Error Decode(IFrame frame, IQueue queue);
    }
}
