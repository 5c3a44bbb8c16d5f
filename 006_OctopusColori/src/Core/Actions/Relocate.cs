/*
 * Relinks clips marked Missing to files with the same name in a new folder, as an undoable action.
 * The constructor imports each replacement and copies the missing clip's correction state onto it.
 * It stores the pair, with null where the import failed. Do swaps each missing clip for its
 * replacement inside the same parent, and Undo swaps them back. Pairs with a null replacement are
 * skipped in both directions.
 */
using DotNext.Collections.Generic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Octopus.Colori.Core.Project;

namespace Octopus.Colori.Core.Actions
{
    public class Relocate : IAction
    {
        public string Name { get => "Locate"; }

        public bool Done { get; private set; }

        private ILicense License { get; }

        private IDictionary<IClip, IClip?> MissingAndRelocated { get; }

        public Relocate(ILicense license, IReadOnlyCollection<IClip> missingClips, Uri location)
        {
            License = license;
            Done = false;
            MissingAndRelocated = new Dictionary<IClip, IClip?>();
            // Only clips that are Missing and have both a disk path and a parent are considered.
            // That is what lets Do and Undo dereference Parent with the null-forgiving operator.
            missingClips.Where(c => c.Status == ClipStatus.Missing && c.DiskPath != null && c.Parent != null).ForEach(missing =>
            {
                // The import error is discarded, and a failed import is stored as null.
                var imported = Clip.Import(License, Path.Combine(location.LocalPath, GetFileNameAnyPlatform(missing.DiskPath ?? "")), out var error);
                MissingAndRelocated[missing] = imported;
                if (imported is IImageClip importedImageClip && missing is IImageClip missingImageClip)
                {
                    importedImageClip.CorrectionState.Paste(missingImageClip.CorrectionState);
                }
            });
        }

        public bool Do()
        {
            foreach (var kvp in MissingAndRelocated)
            {
                if (kvp.Value != null)
                {
                    var missing = kvp.Key;
                    var imported = kvp.Value;
                    missing.Parent!.RemoveItems([missing]);
                    missing.Parent.AddItems([imported], false);
                }
            }
            // Do reports success even when no clip could be relinked.
            Done = true;
            return Done;
        }

        public void Undo()
        {
            foreach (var kvp in MissingAndRelocated)
            {
                if (kvp.Value != null)
                {
                    var missing = kvp.Key;
                    var imported = kvp.Value;
                    missing.Parent!.RemoveItems([imported]);
                    missing.Parent.AddItems([missing], false);
                }
            }
            Done = false;
        }

        /// <summary>
        /// Gets the file name from a stored path that may have been written on another platform. A
        /// path starting with a drive letter and colon, or with a double backslash, is split on the
        /// last backslash, slash or colon. For example, D:\Footage\a.mov gives a.mov even where
        /// Path.GetFileName treats backslash as an ordinary character.
        /// </summary>
        private static string GetFileNameAnyPlatform(string path)
        {
            if (path.Length >= 2 && ((char.IsLetter(path[0]) && path[1] == ':') || path.StartsWith("\\\\")))
            {
                var lastSeparator = path.AsSpan().LastIndexOfAny('\\', '/', ':');
                if (lastSeparator >= 0)
                {
                    return path.Substring(lastSeparator + 1);
                }
                return path;
            }
            // Any other path uses the platform's own separator rules.
            return Path.GetFileName(path);
        }
    }
}
