/*
 * Holds image metadata taken once from an IImageReader: dimensions, orientation, codec, bit
 * depths, gamma and colour space. Setters are protected, so only derived types can change the
 * values.
 */
using OpenTK.Mathematics;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Correction;
using Octopus.Colori.GPU;

namespace Octopus.Colori.Core.IO.Image
{
    public class Metadata : IMetadata, IO.IMetadata
    {
        public string Title { get; protected set; }

        public Vector2i Dimensions { get; protected set; }

        /// <summary>
        /// The ratio is computed on each read from the raw dimensions. For example, 1920×1080 gives
        /// Rational(1920, 1080).
        /// </summary>
        public Rational AspectRatio { get => new Rational(Dimensions.X, Dimensions.Y); }

        public Orientation Orientation { get; protected set; }

        public int? BitDepth { get; protected set; }

        public int? DecodedBitDepth { get; protected set; }

        public PixelFormat CodecFormat { get; protected set; }

        public Codec Codec { get; protected set; }

        public GammaSpace GammaSpace { get; protected set; }

        public ColorSpace ColorSpace { get; protected set; }

        /// <summary>
        /// Joins the dimension text and the codec description with a middle dot.
        /// </summary>
        public virtual string ToolTip { get => Dimensions.ToNiceString() + "  ·  " + Codec.CodecDescription(); }

        public Metadata(IImageReader reader)
        {
            // Title starts empty. Derived types can set it.
            Title = "";
            Dimensions = reader.Dimensions;
            Orientation = reader.Orientation;
            Codec = reader.Codec;
            // With an Unknown codec format, BitDepth and DecodedBitDepth stay null.
            if (reader.CodecFormat != PixelFormat.Unknown)
            {
                BitDepth = reader.CodecFormat.DataBitDepth();
                DecodedBitDepth = reader.CodecFormat.ContainerBitDepth();
            }
            CodecFormat = reader.CodecFormat;
            GammaSpace = reader.GammaSpace;
            ColorSpace = reader.ColorSpace;
        }
    }
}
