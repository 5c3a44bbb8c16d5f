namespace Octopus.Colori.Core
{
    /// <summary>
    /// Marks the image and video writers.
    /// </summary>
    public interface IMediaWriter
    {
    }
}
