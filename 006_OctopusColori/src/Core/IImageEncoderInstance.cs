/*
 * Encoder instance used in two steps. PrepareEncoder returns the accepted pixel formats, and
 * Encode then writes frames using a compute context and queue.
 */
using System.Collections.Generic;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Core
{
    public interface IImageEncoderInstance : IMediaEncoderInstance, System.IDisposable
    {
        IImageEncoder Encoder { get; }

        IReadOnlySet<PixelFormat> PrepareEncoder(IContext context, out Error error);

        Error Encode(IFrame frame, IContext context, IQueue queue);
    }
}
