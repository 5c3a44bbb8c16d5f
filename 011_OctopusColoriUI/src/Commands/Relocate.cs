/*
 * Points missing clips at a new folder. The command is enabled when the parameter is a clip list
 * with at least one clip whose status is Missing. Executing collects those clips, opens a folder
 * picker starting near the first missing clip's old location, and runs a core Relocate action with
 * the chosen folder. Clips that are not missing are left out of the action.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Platform.Storage;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Octopus.Colori.Core.Project;

namespace Octopus.Colori.UI.Commands {
    public class Relocate : AsyncCommand, ICommand {
        public event EventHandler? CanExecuteChanged;


        private IActions Actions { get; set; }

        private ProjectWindow ProjectWindow { get; set; }

        private ILicense License { get; set; }


        public Relocate(ProjectWindow projectWindow, ILicense license, IActions actions) {
            this.License = license;
            this.ProjectWindow = projectWindow;
            Actions = actions;
        }

        /// <summary>
        /// The parameter must be a list of IClip, not the IItem list that the paste commands take;
        /// any other parameter disables the command.
        /// </summary>
        public bool CanExecute(object? parameter) {
            if (parameter is IReadOnlyList<Core.Project.IClip> items)
                return items.Any(m => m.Status == ClipStatus.Missing);
            return false;
        }

        protected override async Task ExecuteAsync(object? parameter) {
            if (parameter is IReadOnlyList<Core.Project.IClip> items) {
                var clips = items.Where(m => m.Status == ClipStatus.Missing).ToList();
                if (clips.Any()) {
                    string? path = clips.First().DiskPath;
                    // A disk path of "/media/a/clip.mov" gives "/media/a" as the start directory;
                    // a null or empty path gives no suggestion.
                    string? directory = string.IsNullOrEmpty(path) ? null : Directory.GetParent(path)?.FullName;
                    // The folder lookup is waited on through Result; a null folder leaves the
                    // picker without a suggested start location.
                    var folder = string.IsNullOrEmpty(directory) ? null : ProjectWindow.StorageProvider.TryGetFolderFromPathAsync(directory).Result;
                    var results = await ProjectWindow.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Select folder containing missing clips", AllowMultiple = false, SuggestedStartLocation = folder });
                    // Cancelling the picker returns no folders, so nothing is relocated.
                    if (results.Count > 0)
                        Actions.Do(new Core.Actions.Relocate(License, clips, results[0].Path));
                }
            }
        }
    }
}
