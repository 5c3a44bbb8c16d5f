using Octopus.Colori.Correction;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using OpenTK.Mathematics;
using GpuFormat = Octopus.Colori.GPU.Format;

namespace Octopus.Colori.Core.IO.Lut
{
    /// <summary>
    /// An image LUT provided a transformation from one image state to another
    /// </summary>
    public interface ILut : IDisposable
    {
        /// <summary>
        /// The title of the LUT file
        /// </summary>
        string Title { get; }

        /// <summary>
        /// The LUT image
        /// </summary>
        IImage ComputeImage { get; }

        /// <summary>
        /// The data format of the LUT
        /// </summary>
        GpuFormat Format { get; }
    }

    /// <summary>
    /// Dimensions is the grid size per axis, so a 33×33×33 cube holds 35,937 entries.
    /// </summary>
    public interface ILut3D : ILut, IDisposable
    {
        Vector3i Dimensions { get; }

        /// <summary>
        /// Takes a compute queue as well as the path, since the table itself is held in
        /// ComputeImage.
        /// </summary>
        Error Serialize(Uri filePath, IQueue queue);
    }

    /// <summary>
    /// Failures are keyed by Uri, so a path that fails more than once still holds a single entry in
    /// FailedCustomLuts.
    /// </summary>
    public interface ILutLibrary: IDisposable
    {
        /// <summary>
        /// A mapping of all custom LUT paths to be the error messages (descriptions) of what caused them to fail to load 
        /// </summary>
        IReadOnlyDictionary<Uri, string> FailedCustomLuts { get; }

        /// <summary>
        /// Emitted when a custom LUT failed to load
        /// </summary>
        event EventHandler<Tuple<Uri, string>> CustomLutFailed;

        /// <summary>
        /// Removes all failed custom LUTs and their error messages/descriptions from <see cref="FailedCustomLuts"/>
        /// </summary>
        void ClearFailedCustomLuts();

        /// <summary>
        /// All built-in LUT types
        /// </summary>
        IReadOnlyList<Correction.Lut> BuiltinLuts { get; }

        /// <summary>
        /// Takes a value from BuiltinLuts rather than a path. Custom tables go through CustomLut
        /// instead.
        /// </summary>
        ILut3D BuiltinLut(Correction.Lut lut);
        

        /// <summary>
        /// Gets a custom LUT by path, loading it if it isn't already
        /// </summary>
        /// <param name="path">The path to the custom LUT</param>
        /// <returns>The custom LUT, if one is at the given path and can be deserialized</returns>
        ILut3D CustomLut(Uri path);

        /// <summary>
        /// Inserts an in-memory LUT into the library (i.e. a bake operation)
        /// </summary>
        /// <param name="path">The destination path</param>
        /// <param name="lut">The LUT</param>
        void AddCustomLut(Uri path, ILut3D lut);

        /// <summary>
        /// Gets the custom LUTs in memory
        /// </summary>
        IDictionary<Uri, ILut3D> CustomLuts { get; }

        /// <summary>
        /// Removes all custom LUTs from memory
        /// </summary>
        void ClearCustomLuts();
    }
}
