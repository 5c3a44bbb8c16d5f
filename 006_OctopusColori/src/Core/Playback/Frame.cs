/*
 * Holds one picture as GPU images, one for each plane of its pixel format, together with its
 * metadata and last decode error. SwapBuffers exchanges image arrays between two matching frames
 * without copying pixels. ReadPixel reads one pixel from the GPU through a compute queue. It first
 * applies the orientation and upside-down metadata to the coordinate, then decodes packed RGB,
 * packed YUV or planar YUV layouts into a Color4. Dispose releases the images.
 */
using System;
using OpenTK.Mathematics;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.GPU.Compute;
using GammaSpace = Octopus.Colori.Correction.GammaSpace;
using Color = Octopus.Colori.Core.Maths.Color;

namespace Octopus.Colori.Core.Playback
{
    public class Frame : IFrame
    {
        //
        // Properties
        //
        /// <summary>
        /// The buffers representing this frame.
        /// </summary>
        public IImage2D[] Buffers { get; private set; }
        
        /// <summary>
        /// Format of this frame
        /// </summary>
        public PixelFormat PixelFormat { get; private set; }
        
        /// <summary>
        /// Image dimensions
        /// </summary>
        public Vector2i Dimensions { get; private set; }
        
        /// <summary>
        /// ReadPixel uses Orientation and UpsideDown from here to map display coordinates to
        /// storage coordinates.
        /// </summary>
        public IFrameMetadata Metadata { get; private set; }

        /// <summary>
        /// Last error this frame encountered
        /// </summary>
        public Error LastError { get; set; } = Error.None;
        
        /// <summary>
        /// Event that fires when the contents get updated on the GPU. DO NOT USE type "EventHandler" to fire this event!
        /// </summary>
        public IntPtr? ContentsUpdatedEvent { get; set; } = null;
        
        /// <summary>
        /// Private context
        /// </summary>
        private IContext Context { get; set; }
        
        //
        // Constructor
        //
        public Frame(IFrameMetadata frameMetadata, PixelFormat pixelFormat, in Vector2i dimensions, IContext context, MemoryDeviceAccess memoryDeviceAccess, MemoryHostAccess memoryHostAccess)
        {
            PixelFormat = pixelFormat;
            Dimensions = dimensions;
            Context = context;
            Metadata = frameMetadata;
            
            // Creates one image per plane. Each plane's size and GPU format come from the pixel
            // format, so chroma planes can be smaller than Dimensions.
            Buffers = new IImage2D[pixelFormat.ImagePlaneCount()];
            for (uint c = 0; c < pixelFormat.ImagePlaneCount(); c++)
            {
                var planeDimensions = pixelFormat.ImagePlaneDimensions(dimensions, c);
                Buffers[c] = context.CreateImage(ref planeDimensions, pixelFormat.ImagePlaneGPUFormat(c), memoryDeviceAccess, memoryHostAccess);
            }
        }

        /// <summary>
        /// A frame of an image in the pixel format its reader delivers.
        /// </summary>
        public Frame(IO.Image.Metadata metadata, IContext context, MemoryDeviceAccess memoryDeviceAccess = MemoryDeviceAccess.Default, MemoryHostAccess memoryHostAccess = MemoryHostAccess.Default)
            : this(new FrameMetadata(metadata), metadata.CodecFormat, metadata.Dimensions, context, memoryDeviceAccess, memoryHostAccess) { }

        /// <summary>
        /// Uses a caller-chosen pixel format instead of the codec format from the metadata.
        /// </summary>
        public Frame(PixelFormat pixelFormat, IO.Image.Metadata metadata, IContext context, MemoryDeviceAccess memoryDeviceAccess, MemoryHostAccess memoryHostAccess)
            : this(new FrameMetadata(metadata), pixelFormat, metadata.Dimensions, context, memoryDeviceAccess, memoryHostAccess) { }

        /// <summary>
        /// Wraps the video metadata and frame number in VideoFrameMetadata; dimensions come from
        /// the video metadata.
        /// </summary>
        public Frame(PixelFormat pixelFormat, IO.Video.Metadata metadata, ulong frameNumber, IContext context, MemoryDeviceAccess memoryDeviceAccess, MemoryHostAccess memoryHostAccess)
            : this(new VideoFrameMetadata(metadata, frameNumber), pixelFormat, metadata.Dimensions, context, memoryDeviceAccess, memoryHostAccess) { }

        /// <summary>
        /// Fails with BadImageData unless the other frame is a Frame with the same plane count,
        /// dimensions and pixel format. Only the image arrays are exchanged; metadata, LastError
        /// and Context stay with each frame.
        /// </summary>
        public Error SwapBuffers(IFrame? other)
        {
            if (other == null || other.Buffers.Length != Buffers.Length || other.Dimensions != Dimensions || other.PixelFormat != PixelFormat || other is not Frame)
                return Error.BadImageData;

            var f = (Frame)other;

            var tempBuffers = f.Buffers;
            f.Buffers = Buffers;
            Buffers = tempBuffers;

            return Error.None;
        }
        
        /// <summary>
        /// A transposed orientation rotates the coordinate first. For example, with Dimensions
        /// (1920, 1080), (10, 20) becomes (1899, 10). The range check runs after the rotation and
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public Color4 ReadPixel(Vector2i coord, IQueue computeQueue, GammaSpace? gammaSpace)
        {
            // Check for transposition
            if (Metadata.Orientation.IsTransposed())
            {
                // Counter-clockwise
                coord = new Vector2i(Dimensions.X - coord.Y - 1, coord.X);
            }
            
            // Check range
            if (coord.X < 0 || coord.Y < 0 || coord.X >= Dimensions.X || coord.Y >= Dimensions.Y)
                throw new ArgumentOutOfRangeException();
            
            // Flip vertically if necessary
            if (Metadata.UpsideDown)
            {
                // Mirrors the row. For example, with a height of 1080, row 0 reads storage row
                // 1079.
                coord.Y = Dimensions.Y - coord.Y - 1;
            }

            // Only the planar branches use this normalized coordinate.
            Vector2 normalizedCoord;
            
            switch (PixelFormat)
            {
                case PixelFormat.RGBA8:
                {
                    var data = computeQueue.ReadImagePixel<byte>(Buffers[0], coord);
                    return new Color4(data[0], data[1], data[2], data[3]);
                }
                case PixelFormat.BGRA8:
                {
                    var data = computeQueue.ReadImagePixel<byte>(Buffers[0], coord);
                    // BGRA8 stores blue first, so components 2 and 0 are swapped into red and
                    // blue.
                    return new Color4(data[2], data[1], data[0], data[3]);
                }
                case PixelFormat.RGBA16:
                {
                    var data = computeQueue.ReadImagePixel<ushort>(Buffers[0], coord);
                    // Each 16-bit component is divided by 65535, so 0xFFFF maps to 1.0.
                    return new Color4(data[0] / (float)0xFFFF, data[1] / (float)0xFFFF, data[2] / (float)0xFFFF, data[3] / (float)0xFFFF);
                }
                case PixelFormat.Y210: 
                {
                    // In Y210, component 0 of each pixel holds luma, and component 1 holds chroma
                    // that is shared by a pixel pair.
                    var rawY = computeQueue.ReadImagePixel<ushort>(Buffers[0], coord)[0];
                    
                    // Rounds X down to an even pixel. For example, X = 5 gives 4, so U comes from
                    // pixel 4 and V from pixel 5.
                    var uvCoord = new Vector2i(coord.X / 2 * 2, coord.Y);
                    var coord2 = new Vector2i(uvCoord.X + 1, uvCoord.Y);
                    var rawU = computeQueue.ReadImagePixel<ushort>(Buffers[0], uvCoord)[1];
                    var rawV = computeQueue.ReadImagePixel<ushort>(Buffers[0], coord2)[1];
                    
                    // A gammaSpace argument overrides the frame's own metadata; null falls back to
                    // Metadata.GammaSpace.
                    var normalizedValues = Color.Yuv.Normalize(PixelFormat, new Vector3i(rawY, rawU, rawV), gammaSpace ?? Metadata.GammaSpace);
                    return Color.Yuv.ToRgbx(normalizedValues);
                }
                case PixelFormat.V216:
                {
                    // V216 uses the opposite component order to Y210: luma is in component 1, and
                    // chroma is in component 0 of the even and odd pixels.
                    var rawY = computeQueue.ReadImagePixel<ushort>(Buffers[0], coord)[1];
                    
                    var uvCoord = new Vector2i(coord.X / 2 * 2, coord.Y);
                    var coord2 = new Vector2i(uvCoord.X + 1, uvCoord.Y);
                    var rawU = computeQueue.ReadImagePixel<ushort>(Buffers[0], uvCoord)[0];
                    var rawV = computeQueue.ReadImagePixel<ushort>(Buffers[0], coord2)[0];
                    
                    var normalizedValues = Color.Yuv.Normalize(PixelFormat, new Vector3i(rawY, rawU, rawV), gammaSpace ?? Metadata.GammaSpace);
                    return Color.Yuv.ToRgbx(normalizedValues);
                }
                case PixelFormat.Y416:
                {
                    var data = computeQueue.ReadImagePixel<ushort>(Buffers[0], coord);
                    
                    // Components are stored as U, Y, V and A. Component 3 (alpha) is not read.
                    var normalizedValues = Color.Yuv.Normalize(PixelFormat, new Vector3i(data[1], data[0], data[2]), gammaSpace ?? Metadata.GammaSpace);
                    return Color.Yuv.ToRgbx(normalizedValues);
                }
                default:
                    // For example, (960, 540) in a 1920 × 1080 frame gives (0.5, 0.5). Chroma
                    // planes are then sampled at the same relative position whatever their size.
                    normalizedCoord = (Vector2)coord / (Vector2)Dimensions;
                    switch (PixelFormat.ImagePlaneCount())
                    {
                        case 2:
                        {
                            Vector3i rawValues;
                            // A container depth of 8 reads bytes; any other depth reads 16-bit
                            // values.
                            if (PixelFormat.ContainerBitDepth() == 8)
                            {
                                var rawY = computeQueue.ReadImagePixel<byte>(Buffers[0], coord)[0];
                                // In two-plane formats, one pixel of the second plane supplies
                                // both U and V.
                                var rawUv = computeQueue.ReadImagePixel<byte>(Buffers[1], ref normalizedCoord);
                                rawValues = new Vector3i(rawY, rawUv[0], rawUv[1]);
                            }
                            else
                            {
                                var rawY = computeQueue.ReadImagePixel<ushort>(Buffers[0], coord)[0];
                                var rawUv = computeQueue.ReadImagePixel<ushort>(Buffers[1], ref normalizedCoord);
                                rawValues = new Vector3i(rawY, rawUv[0], rawUv[1]);
                            }
                            
                            var normalizedValues = Color.Yuv.Normalize(PixelFormat, rawValues, gammaSpace ?? Metadata.GammaSpace);
                            return Color.Yuv.ToRgbx(normalizedValues);
                        }
                        case 3:
                        {
                            // In three-plane formats, U and V each come from their own plane at
                            // the normalized coordinate.
                            var (rawY, rawU, rawV) = PixelFormat.ContainerBitDepth() == 8
                                ? (computeQueue.ReadImagePixel<byte>(Buffers[0], coord)[0],
                                    computeQueue.ReadImagePixel<byte>(Buffers[1], ref normalizedCoord)[0],
                                    computeQueue.ReadImagePixel<byte>(Buffers[2], ref normalizedCoord)[0])
                                : (computeQueue.ReadImagePixel<ushort>(Buffers[0], coord)[0],
                                    computeQueue.ReadImagePixel<ushort>(Buffers[1], ref normalizedCoord)[0],
                                    computeQueue.ReadImagePixel<ushort>(Buffers[2], ref normalizedCoord)[0]);
                            
                            var normalizedValues = Color.Yuv.Normalize(PixelFormat, new Vector3i(rawY, rawU, rawV), gammaSpace ?? Metadata.GammaSpace);
                            return Color.Yuv.ToRgbx(normalizedValues);
                        }
                    }
                    // Plane counts other than 2 or 3, like formats with no case, end in
                    // NotImplementedException.
                    break;
            }
            
            throw new NotImplementedException();
        }

        /// <summary>
        /// Replaces Buffers with an empty array, so a second Dispose releases nothing twice.
        /// </summary>
        public void Dispose()
        {
            foreach (var buffer in Buffers)
                buffer.Dispose();
            Buffers = Array.Empty<IImage2D>();
        }
    }
}
