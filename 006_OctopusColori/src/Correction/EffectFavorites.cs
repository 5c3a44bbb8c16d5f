/*
 * Keeps favourite prompt effects as files in a folder under the application's local data path and
 * indexes them in memory by prompt. The constructor creates the folder and loads the existing
 * files on a background task, raising Added for each loaded entry, so Entries can still grow after
 * the constructor returns. Add writes a new file and raises Added, and Remove deletes the file and
 * raises Removed. Added can therefore be raised on the loader thread as well as on callers'
 * threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Octopus.Colori.Correction.Effects.Library;
using Octopus.Colori.Core;

namespace Octopus.Colori.Correction {
    public class EffectFavorites {
        public event EventHandler<Entry> Added;
        public event EventHandler<Entry> Removed;

        /// <summary>
        /// Holds one entry per prompt; the prompt, not the name, decides what counts as a
        /// duplicate.
        /// </summary>
        private ConcurrentDictionary<string, Entry> entries;

        public Uri Path { get; }

        public IReadOnlyDictionary<string, Entry> Entries => entries;

        public EffectFavorites(IApplication application, string folder = "Favorites") {
            Path = new Uri(System.IO.Path.Combine(application.LocalApplicationDataPath.LocalPath, folder));
            entries = new ConcurrentDictionary<string, Entry>();

            // Ensure directory exists
            try {
                Directory.CreateDirectory(Path.LocalPath);
            }
            catch (Exception e) {
                Trace.WriteLine($"Failed to create favorites directory at {Path.LocalPath}: {e.Message}");
            }

            Task.Run(() => {
                try {
                    var folder = new Folder(Path);
                    Parse(folder.Entries);
                }
                catch (Exception e) {
                    Trace.WriteLine($"Failed to load favorite effects from {Path.LocalPath}: {e.Message}");
                }
            });
        }

        public bool Add(PromptEffect effect) {
            try {
                // Returns false without writing anything when the prompt is already a favourite or
                // the effect has no name to build a file name from.
                if (entries.ContainsKey(effect.Prompt) || string.IsNullOrEmpty(effect.Name)) {
                    return false;
                }

                // Presets that haven't been remixed are saved with a different extension and
                // wrapped as Preset rather than Favorite.
                var preset = effect is PresetPromptEffect { Remixed: false };

                // Save effect to disk
                var extension = preset ? ".preset-effect" : ".colori-effect";
                var path = new Uri(System.IO.Path.Combine(Path.LocalPath, effect.Name + extension));
                // Picks the first unused file name: when "Warm.colori-effect" is taken it tries
                // "Warm (2).colori-effect", then "(3)", and so on.
                for (var i = 2; File.Exists(path.LocalPath); i++) {
                    path = new Uri(System.IO.Path.Combine(Path.LocalPath, $"{effect.Name} ({i}){extension}"));
                }

                Entry.Serialise(effect, path, ControlValueSerialization.AsInitialValue);

                // Add to library
                var entry = preset 
                    ? (Entry)new Preset(path) 
                    : (Entry)new Favorite(path);

                // If another thread has added the same prompt in the meantime, TryAdd fails and
                // the method returns false.
                if (entries.TryAdd(effect.Prompt, entry)) {
                    Added?.Invoke(this, entry);
                    // Now available via Added event
                    return true;
                }
            }
            catch (Exception e) {
                Trace.WriteLine($"Failed to add effect '{effect.Name}' to favorites: {e.Message}");
            }

            return false;
        }

        public bool Remove(PromptEffect effect) {
            try {
                // The entry is removed from memory before the file is deleted; if the deletion
                // throws, the method returns false with the entry already gone.
                if (entries.TryRemove(effect.Prompt, out var entry)) {
                    // Remove effect from disk
                    File.Delete(entry.Path.LocalPath);

                    Removed?.Invoke(this, entry);
                    return true;
                }
            }
            catch (Exception e) {
                Trace.WriteLine($"Failed to remove effect '{effect.Name}' from favorites: {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Walks subfolders recursively. Entries without a prompt are skipped, and when prompts
        /// repeat, the first entry found wins.
        /// </summary>
        private void Parse(IReadOnlyList<IEntry> entries) {
            foreach (var entry in entries)
            {
                if (entry is Entry fileEntry)
                {
                    if (fileEntry.Prompt is not null && this.entries.TryAdd(fileEntry.Prompt, fileEntry))
                    {
                        Added?.Invoke(this, fileEntry);
                    }
                }
                else if (entry is Folder folderEntry)
                {
                    Parse(folderEntry.Entries);
                }
            }
        }
    }
}
