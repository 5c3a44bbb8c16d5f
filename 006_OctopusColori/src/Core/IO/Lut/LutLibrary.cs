/*
 * Caches 3D LUTs created on one compute context and disposes them when they are replaced or
 * cleared. Built-in LUTs are loaded on first request from resources in the executing assembly and
 * kept until Dispose. A custom LUT is loaded from its path and cached on success. On failure, the
 * path is recorded as "Missing" if the file was not found and "Failed" otherwise, and
 * CustomLutFailed is raised. Failures are not cached, so a later call tries the load again.
 */
using System;
using System.Collections.Generic;
using OpenTK.Mathematics;
using Octopus.Colori.Correction;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Core.IO.Lut
{
    public class LutLibrary(IContext computeContext) : ILutLibrary
    {
        private Dictionary<Uri, ILut3D> CustomLutsCache { get; set; } = [];

        private Dictionary<Correction.Lut, ILut3D> BuiltinLutsCache { get; set; } = [];

        private Dictionary<Uri, string> failedCustomLuts = [];

        private IContext ComputeContext { get; set; } = computeContext;

        /// <summary>
        /// A new array is built on each read.
        /// </summary>
        public IReadOnlyList<Correction.Lut> BuiltinLuts { get => new[] { Correction.Lut.AppleLogto709, Correction.Lut.LogC3to709, Correction.Lut.Log3G10to709, Correction.Lut.FilmGen1to709, Correction.Lut.FilmGen5to709, Correction.Lut.SLog3to709, Correction.Lut.CLog2to709, Correction.Lut.DLogto709, Correction.Lut.VLogto709, Correction.Lut.NLogto709, Correction.Lut.ACESto709 }; }

        public IDictionary<Uri, ILut3D> CustomLuts { get => CustomLutsCache; }

        public event EventHandler<Tuple<Uri, string>>? CustomLutFailed;

        public IReadOnlyDictionary<Uri, string> FailedCustomLuts { get => failedCustomLuts; }

        public ILut3D BuiltinLut(Correction.Lut lut)
        {
            if (BuiltinLutsCache.TryGetValue(lut, out var builtinLut))
            {
                return builtinLut;
            }
            var newLut = new Lut3D(ComputeContext, System.Reflection.Assembly.GetExecutingAssembly(), lut.Resource(), Format.CompressedRgbaBptcUnsignedFloat);
            BuiltinLutsCache[lut] = newLut;
            return newLut;
        }

        public ILut3D? CustomLut(Uri path)
        {
            if (CustomLutsCache.TryGetValue(path, out var customLut))
            {
                return customLut;
            }

            ILut3D? newLut = null;
            try
            {
                // If the constructor throws, newLut stays null. It can only be non-null in the
                // catch block if AddCustomLut throws.
                newLut = new Lut3D(ComputeContext, path, Format.CompressedRgbaBptcUnsignedFloat);
                AddCustomLut(path, newLut);
            }
            catch (global::System.Exception e)
            {
                if (newLut != null)
                {
                    newLut.Dispose();
                    newLut = null;
                }
                string outcome = "Failed";
                if (e is global::System.IO.FileNotFoundException)
                {
                    outcome = "Missing";
                }
                // An entry stays here even if a later attempt for the same path succeeds, until
                // ClearFailedCustomLuts runs.
                failedCustomLuts[path] = outcome;
                CustomLutFailed?.Invoke(this, Tuple.Create<Uri, string>(path, outcome));
            }
            return newLut;
        }

        public void AddCustomLut(Uri path, ILut3D lut)
        {
            // The library owns cached LUTs, so a LUT being replaced is disposed. Callers must not
            // keep using the old instance.
            if (CustomLutsCache.TryGetValue(path, out var existingLut))
            {
                existingLut.Dispose();
            }

            CustomLutsCache[path] = lut;
        }

        public void ClearCustomLuts()
        {
            foreach (var customLut in CustomLutsCache)
            {
                customLut.Value.Dispose();
            }
            CustomLutsCache.Clear();
        }

        /// <summary>
        /// Clears failure records, disposes every custom and built-in LUT, and empties both caches.
        /// </summary>
        public void Dispose()
        {
            ClearFailedCustomLuts();
            ClearCustomLuts();
            foreach (var builtinLut in BuiltinLutsCache)
            {
                builtinLut.Value.Dispose();
            }
            BuiltinLutsCache.Clear();
        }

        public void ClearFailedCustomLuts()
        {
            failedCustomLuts.Clear();
        }
    }
}
