/*
 * Extends frame metadata with a frame number and an optional timecode for video frames. CopyFrom
 * takes these two extra values only when the source is also video metadata; otherwise it copies
 * just the base color settings.
 */
using Octopus.Colori.Core.IO.Video;
using Octopus.Colori.Core.Maths;
using GammaSpace = Octopus.Colori.Correction.GammaSpace;
using ColorSpace = Octopus.Colori.Correction.ColorSpace;
using GpuOrientation = Octopus.Colori.GPU.Orientation;

namespace Octopus.Colori.Core.Playback
{
    /// <summary>
    /// Some properties that we might want to track in-flight over and above what's
    /// normally tracked in the Clip's Metadata.
    /// </summary>
    public class VideoFrameMetadata : FrameMetadata, IVideoFrameMetadata
    {
        /// <summary>
        /// Zero by default; both constructors overwrite it with the frame number they are given.
        /// </summary>
        public ulong FrameNumber { get; set; } = 0;
        public Timecode? Timecode { get; set; }
        
        public VideoFrameMetadata(Metadata metadata, ulong frameNumber, Timecode? timecode = null) : base(metadata)
        {
            FrameNumber = frameNumber;
            Timecode = timecode;
        }
        
        public VideoFrameMetadata(GammaSpace gammaSpace, ColorSpace colorSpace, ulong frameNumber, Timecode? timecode = null, GpuOrientation orientation = GpuOrientation.FlipNone) : base(gammaSpace, colorSpace, orientation)
        {
            FrameNumber = frameNumber;
            Timecode = timecode;
        }

        public override void CopyFrom(IFrameMetadata other)
        {
            base.CopyFrom(other);
            
            // A source that is not video metadata leaves FrameNumber and Timecode unchanged, so
            // only gamma, color space and orientation are copied.
            if (other is IVideoFrameMetadata o)
            {
                FrameNumber = o.FrameNumber;
                Timecode = o.Timecode;
            }
        }

    }
}
