/*
 * Loads an effect library folder tree on a background task when constructed and exposes its
 * top-level entries. Reading Entries blocks until loading finishes; if loading failed, the error
 * is traced and an empty list is returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Correction.Effects.Library;
using Octopus.Colori.Core;
using System.Text.Json.Serialization;

namespace Octopus.Colori.Correction
{
    public class EffectLibrary : IEffectLibrary
    {
        public IReadOnlyList<Effects.Library.IEntry> Entries {
            get {
                LoadTask.Wait();

                return Root?.Entries ?? Array.Empty<Effects.Library.IEntry>();
            }
        }

        private Task LoadTask { get; set; }
        /// <summary>
        /// Written by the load task and read only after LoadTask.Wait, which orders the two
        /// accesses.
        /// </summary>
        private Folder? Root { get; set; } // Cached after Task is complete

        public EffectLibrary(Uri path)
        {
            LoadTask = Task.Run(() =>
            {
                try
                {
                    Root = new Folder(path);
                }
                catch (Exception e) {
                    Trace.WriteLine("Error loading effect library: " + e.Message);
                }
            });
        }
    }
}
