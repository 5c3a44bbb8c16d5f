namespace Octopus.Colori.Core
{
    /// <summary>
    /// A video decoder chooses and blacklists hardware decoders as an image decoder does.
    /// </summary>
    public interface IVideoDecoder : IImageDecoder
    {
    }
}
