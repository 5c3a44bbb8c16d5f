/*
 * Writes images and lists the pixel formats it accepts. It can encode a frame to a path, or a GPU
 * image to a stream, optionally forcing opaque output.
 */
using OpenTK.Mathematics;
using Octopus.Colori.Core.IO;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU.Compute;
using System;

namespace Octopus.Colori.Core
{
    public interface IImageWriter : IMediaWriter
    {
        System.Collections.Generic.IReadOnlySet<PixelFormat> SupportedPixelFormats { get; }

        Error Encode(Uri path, IFrame frame, IQueue queue);

        Error Encode(System.IO.Stream stream, IImage2D image, PixelFormat pixelFormat, Vector2i dimensions, IQueue queue, bool forceOpaque = false);
    }
}
