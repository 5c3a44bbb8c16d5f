/*
 * Declares the audio decoder contract; it adds nothing to the media decoder one.
 */
namespace Octopus.Colori.Core
{
    public interface IAudioDecoder : IMediaDecoder
    {
    }
}
