/*
 * Opens a saved project file, taken from a Uri parameter or from a single-select picker filtered
 * to the project file extension. If the current project has unsaved changes, opening waits for the
 * callback of the unsaved-changes prompt, which is awaited here. Otherwise the project opens at
 * once.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Platform.Storage;

namespace Octopus.Colori.UI.Commands {
    public class Open : AsyncCommand, ICommand {
        public event EventHandler? CanExecuteChanged;


        private ProjectWindow ProjectWindow { get; }

        
        public Open(ProjectWindow projectWindow) {
            this.ProjectWindow = projectWindow;
        }


        public bool CanExecute(object? parameter) {
            return true;
        }

        protected override async Task ExecuteAsync(object? parameter) {
            Uri? path;
            // A Uri parameter is used as it is, without the on-disk existence check that Import
            // makes.
            if (parameter is Uri uriParameter)
                path = uriParameter;
            else {
                var fileType = new FilePickerFileType(Octopus.Colori.Core.Project.File.ExtensionDescription) {
                    Patterns = new string[] { $"*.{Octopus.Colori.Core.Project.File.Extension}" },
                };
                var results = await ProjectWindow.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions {
                    Title = "Open Project",
                    AllowMultiple = false,
                    FileTypeFilter = new FilePickerFileType[] { fileType }
                });
                // A cancelled picker gives null, which ends the command.
                path = results.Any() ? results[0].Path : null;
            }
            if (path != null) {
                if (ProjectWindow.Project != null && ProjectWindow.Project.HasUnsavedChanges) {
                    // The prompt's task is awaited, so the command finishes only once that task
                    // completes.
                    await ProjectWindow.ShowUnsavedChangesPopup(() => {
                        ProjectWindow.OpenProject(path);
                    }, null);
                }
                else
                    ProjectWindow.OpenProject(path);
            }
        }
    }
}
