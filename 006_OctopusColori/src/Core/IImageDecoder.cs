/*
 * Image decoder that picks a hardware accelerator for given metadata and can block an accelerator
 * for one pixel format.
 */
namespace Octopus.Colori.Core
{
    public interface IImageDecoder : IMediaDecoder
    {
        MediaAccelerator BestHardwareDecoder(IO.Image.Metadata metadata);

        void BlacklistHardwareDecoderFormat(MediaAccelerator mediaAccelerator, PixelFormat pixelFormat);
    }
}
