/*
 * Decodes one frame on a given compute queue and reports the result as an Error value.
 */
using System;
using System.Text;
using Octopus.Colori.Core.IO;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Core
{
    public interface IImageDecoderInstance : IMediaDecoderInstance, IDisposable
    {
        IImageDecoder Decoder { get; }

        Error Decode(IFrame frame, IQueue queue);
    }
}
