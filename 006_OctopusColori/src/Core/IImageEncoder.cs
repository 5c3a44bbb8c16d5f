/*
 * Image encoder that chooses a hardware accelerator for a codec, with optional bit depth and
 * chroma. Failing combinations can be blacklisted.
 */
using Octopus.Colori.Core.IO.Image;

namespace Octopus.Colori.Core
{
    public interface IImageEncoder : IMediaEncoder
    {
        MediaAccelerator BestHardwareEncoder(Codec codec, int? bitDepth = null, ChromaFormat? chromaFormat = null);

        void BlacklistHardwareEncoder(MediaAccelerator mediaAccelerator, Codec? codec, int? bitDepth, ChromaFormat? chromaFormat);
    }
}
