/*
 * Imports media files into a folder as an undoable action and records each successful path in the
 * recent-imports list. The first Do imports the paths. Later calls, such as a redo, re-add the
 * clips already imported instead of importing again. Undo removes those clips from the folder.
 */
using System.Linq;
using Octopus.Colori.Core.Project;
using System.Collections.Generic;
using System;

namespace Octopus.Colori.Core.Actions
{
    public class Import : IAction
    {
        public string Name { get => "Import"; }

        public bool Done { get; private set; }

        private ILicense License { get; }

        private IFolder Folder { get; }

        private IReadOnlyList<Uri> Paths { get; }

        private IList<IClip> ImportedClips { get; }

        private IRecentFiles RecentImports { get; }

        public Import(ILicense license, IFolder folder, IReadOnlyList<Uri> paths, IRecentFiles recentImports)
        {
            Done = false;
            License = license;
            Folder = folder;
            Paths = paths;
            ImportedClips = [];
            RecentImports = recentImports;
        }

        public bool Do()
        {
            // A non-empty ImportedClips means an earlier Do already imported, so the files are not
            // read again and RecentImports is not updated again.
            if (!ImportedClips.Any())
            {
                foreach (var path in Paths)
                {
                    var importedClip = Clip.Import(License, path.LocalPath, out var error);
                    // A path is kept only if a clip came back and the error is Error.None. Failed
                    // paths are skipped silently.
                    if (importedClip != null && error == Error.None)
                    {
                        ImportedClips.Add(importedClip);
                        RecentImports.Add(path);
                    }
                }
            }
            if (ImportedClips.Any())
            {
                Folder.AddItems(ImportedClips, false);
            }
            // If nothing could be imported, Do returns false, so Actions.Do does not push the
            // action.
            Done = ImportedClips.Any();
            return Done;
        }

        public void Undo()
        {
            Folder.RemoveItems(ImportedClips);
            Done = false;
        }
    }
}
