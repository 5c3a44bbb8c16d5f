using Octopus.Colori.Core.Maths;
using OpenTK.Mathematics;

namespace Octopus.Colori.Core.IO.Video
{
    /// <summary>
    /// IVideoReader declares the same members but does not inherit this interface. StartTimecode is
    /// nullable, so a missing timecode has to be handled.
    /// </summary>
    public interface IMetadata
    {
        /// <summary>
        /// The number of frames that play per second
        /// </summary>
        Rational Framerate { get; }
        
        /// <summary>
        /// The timecode of the first frame
        /// </summary>
        Maths.Timecode? StartTimecode { get; }
        
        /// <summary>
        /// The total number of frames available in the instance
        /// </summary>
        ulong DurationFrames { get; }

        /// <summary>
        /// Whether or not this format has audio
        /// </summary>
        bool HasAudio { get; }
    }
}
