/*
 * Holds gamma space, color space, orientation and an upside-down flag for a frame. It is built
 * from image metadata or from explicit values, and CopyFrom lets one frame take another's color
 * settings.
 */
using Octopus.Colori.Core.IO;
using Octopus.Colori.Core.IO.Image;
using Octopus.Colori.GPU;
using GammaSpace = Octopus.Colori.Correction.GammaSpace;
using ColorSpace = Octopus.Colori.Correction.ColorSpace;
using GpuOrientation = Octopus.Colori.GPU.Orientation;

namespace Octopus.Colori.Core.Playback
{
    /// <summary>
    /// Some properties that we might want to track in-flight over and above what's
    /// normally tracked in the Clip's Metadata.
    /// </summary>
    public class FrameMetadata : IFrameMetadata
    {
        public GammaSpace GammaSpace { get; private set; }
        public ColorSpace ColorSpace { get; private set; }
        /// <summary>
        /// Neither constructor sets this, so it starts false; ReadPixel flips rows when it is true.
        /// </summary>
        public bool UpsideDown { get; set; }
        public GpuOrientation Orientation { get; private set; }

        public FrameMetadata(Octopus.Colori.Core.IO.Image.Metadata metadata)
        {
            GammaSpace = metadata.GammaSpace;
            ColorSpace = metadata.ColorSpace;
            Orientation = metadata.Orientation;
        }
        
        public FrameMetadata(GammaSpace gammaSpace, ColorSpace colorSpace, GpuOrientation orientation = GpuOrientation.FlipNone)
        {
            GammaSpace = gammaSpace;
            ColorSpace = colorSpace;
            Orientation = orientation;
        }

        /// <summary>
        /// Copies gamma, color space and orientation only; UpsideDown keeps its current value.
        /// </summary>
        public virtual void CopyFrom(IFrameMetadata other)
        {
            GammaSpace = other.GammaSpace;
            ColorSpace = other.ColorSpace;
            Orientation = other.Orientation;
        }
    }
}
