/*
 * Reads a 3D colour table from a .cube text file, either an embedded resource or a local file, or
 * wraps table slices baked elsewhere, and can write either kind back out as .cube text. Load
 * parses the text into a flat float RGBA list normalised to the file's domain and uploads it once
 * into a read-only compute image. Serialize reads that image, or each 16-bit slice in turn, back
 * through a queue before writing. The object owns whichever images it holds and frees them in
 * Dispose.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Octopus.Colori.GPU.Compute;
using OpenTK.Mathematics;
using GpuFormat = Octopus.Colori.GPU.Format;

namespace Octopus.Colori.Core.IO.Lut
{
    /// <summary>
    /// A 3D LUT read from or written to a .cube file. A table that is read is held as a float RGBA
    /// 3D compute image (red along x, green along y, blue along z), whatever format is asked for,
    /// since compute devices take no compressed 3D images; a baked table is held as its blue slices.
    /// </summary>
    public sealed class Lut3D : ILut3D
    {
        public string Title { get; private set; }
        /// <summary>
        /// For a baked table this is only the first slice, the one with blue at 0.
        /// </summary>
        public IImage ComputeImage => (IImage?)Image ?? Slices![0];
        public GpuFormat Format { get; private set; }
        public Vector3i Dimensions { get; private set; }

        private IImage3D? Image { get; set; }
        private List<IImage2D>? Slices { get; set; }

        public Lut3D(IContext context, Assembly assembly, string? resource, GpuFormat format)
        {
            // Resources are matched by name suffix, and the first match wins. A null resource
            // matches nothing, so it throws the same FileNotFoundException as an unknown name.
            var name = assembly.GetManifestResourceNames().FirstOrDefault(n => resource != null && n.EndsWith(resource))
                ?? throw new FileNotFoundException("No such LUT resource", resource);
            using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
            // This is only a fallback: Load runs afterwards and a TITLE line in the file replaces
            // it.
            Title = System.IO.Path.GetFileNameWithoutExtension(resource)!;
            Load(context, reader);
        }

        public Lut3D(IContext context, Uri cube, GpuFormat format)
        {
            using var reader = new StreamReader(cube.LocalPath);
            Title = System.IO.Path.GetFileNameWithoutExtension(cube.LocalPath);
            // As with the resource constructor, a TITLE line read by Load overrides this file-name
            // title.
            Load(context, reader);
        }

        /// <summary>
        /// Takes ownership of the slices: slice z holds blue z, rows green and columns red, as RGBA16.
        /// </summary>
        public Lut3D(string title, List<IImage2D> slices)
        {
            Title = title;
            Slices = slices;
            Format = slices[0].Format;
            Dimensions = new Vector3i(slices[0].Dimensions.X, slices[0].Dimensions.Y, slices.Count);
        }

        /// <summary>
        /// Blank lines, lines starting with # and unknown keywords are skipped. Data rows are
        /// normalised with whatever domain has been read so far, so DOMAIN lines count only if they
        /// come before the data. For example, with domain 0..2, the row "1 0.5 2" is stored as
        /// (0.5, 0.25, 1, 1).
        /// </summary>
        private void Load(IContext context, StreamReader reader)
        {
            int size = 0;
            Vector3 min = Vector3.Zero, max = Vector3.One;
            var table = new List<float>();
            while (reader.ReadLine() is { } line)
            {
                var fields = line.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0 || fields[0].StartsWith('#'))
                {
                    continue;
                }
                switch (fields[0])
                {
                    // The title is cut from the raw line rather than taken from the split fields,
                    // so spaces inside it are kept; the surrounding quotes are then stripped.
                    case "TITLE": Title = line.Trim()[5..].Trim().Trim('"'); break;
                    case "LUT_3D_SIZE": size = int.Parse(fields[1], CultureInfo.InvariantCulture); break;
                    case "DOMAIN_MIN": min = ParseVector(fields); break;
                    case "DOMAIN_MAX": max = ParseVector(fields); break;
                    default:
                        if (char.IsAsciiDigit(fields[0][0]) || fields[0][0] is '-' or '.')
                        {
                            var rgb = (ParseVector(fields, 0) - min) / (max - min);
                            table.AddRange([rgb.X, rgb.Y, rgb.Z, 1]);
                        }
                        break;
                }
            }
            // The file must give a size of at least 2 and exactly size³ rows of four floats each.
            // For size 33 that is 35937 rows, or 143748 floats. A missing size stays 0 and is
            // rejected here.
            if (size < 2 || table.Count != size * size * size * 4)
            {
                throw new InvalidDataException("Not a 3D .cube LUT");
            }
            Dimensions = new Vector3i(size, size, size);
            Format = GpuFormat.Rgba32f;
            var dimensions = Dimensions;
            Image = context.CreateImage3D(ref dimensions, Format, MemoryDeviceAccess.ReadOnly, MemoryHostAccess.Write);
            // The float list is reinterpreted as raw bytes and written over the whole image from
            // the origin. Rows in .cube order, red changing fastest, land red along x.
            context.DefaultQueue.ModifyImage(Image, Vector3i.Zero, Dimensions, MemoryMarshal.AsBytes(table.ToArray().AsSpan()).ToArray());
        }

        /// <summary>
        /// Parses three floats in invariant culture from start onwards. A keyword line uses the
        /// default start of 1 to skip the keyword. Too few fields or a non-number throws.
        /// </summary>
        private static Vector3 ParseVector(string[] fields, int start = 1)
            => new(float.Parse(fields[start], CultureInfo.InvariantCulture), float.Parse(fields[start + 1], CultureInfo.InvariantCulture), float.Parse(fields[start + 2], CultureInfo.InvariantCulture));

        /// <summary>
        /// Neither DOMAIN line is written, so the values come out in the normalised 0..1 domain.
        /// Only file exceptions are turned into Error codes; a failing GPU read still throws.
        /// </summary>
        public Error Serialize(Uri filePath, IQueue queue)
        {
            // LUT_3D_SIZE is written from x alone.
            var (x, y, z) = (Dimensions.X, Dimensions.Y, Dimensions.Z);
            // Rows of RGBA: float for a read table, 16-bit for baked slices.
            var values = new float[x * y * z * 4];
            if (Image != null)
            {
                // Pinning keeps the array in place while the queue writes to its address, and the
                // handle is freed even if the read throws.
                var handle = GCHandle.Alloc(values, GCHandleType.Pinned);
                try { queue.ReadImage(Image, handle.AddrOfPinnedObject()); } finally { handle.Free(); }
            }
            else
            {
                // One RGBA16 slice buffer is reused for every blue index.
                var slice = new ushort[x * y * 4];
                var handle = GCHandle.Alloc(slice, GCHandleType.Pinned);
                try
                {
                    for (int i = 0; i < z; i++)
                    {
                        // The row pitch is x × 8 bytes, four 16-bit channels per texel. Slice i
                        // fills values from i·x·y·4 onwards, so blue ends up the slowest-changing
                        // index, as .cube expects.
                        queue.ReadImage(Slices![i], handle.AddrOfPinnedObject(), (uint)(x * 8));
                        for (int j = 0; j < slice.Length; j++)
                        {
                            // Maps the 16-bit range onto 0..1: 65535 becomes 1.0 and 32768 becomes
                            // about 0.500008.
                            values[i * slice.Length + j] = slice[j] / 65535f;
                        }
                    }
                }
                finally { handle.Free(); }
            }

            try
            {
                using var writer = new StreamWriter(filePath.LocalPath);
                writer.WriteLine($"TITLE \"{Title}\"");
                writer.WriteLine($"LUT_3D_SIZE {x}");
                // Stepping by 4 and printing three values drops alpha.
                for (int i = 0; i < values.Length; i += 4)
                {
                    // Each channel is written with six decimals in invariant culture, so 0.5
                    // becomes 0.500000.
                    writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{values[i]:0.000000} {values[i + 1]:0.000000} {values[i + 2]:0.000000}"));
                }
            }
            catch (IOException)
            {
                return Error.IOError;
            }
            catch (UnauthorizedAccessException)
            {
                return Error.FileAccessError;
            }
            return Error.None;
        }

        public void Dispose()
        {
            // Only one of Image and Slices is ever set, and either is released here because this
            // object owns it.
            Image?.Dispose();
            Slices?.ForEach(s => s.Dispose());
        }
    }
}
