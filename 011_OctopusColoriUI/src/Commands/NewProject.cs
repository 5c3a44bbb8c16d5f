/*
 * Starts a new project in the window. If the current project has unsaved changes, the user is
 * asked first, and the new project is only created from the first callback given to that prompt;
 * null is passed as the second callback.
 */
using System;
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands {
    public class NewProject : ICommand {
        public event EventHandler? CanExecuteChanged;


        private ProjectWindow ProjectWindow { get; set; }


        public NewProject(ProjectWindow projectWindow) {
            this.ProjectWindow = projectWindow;
        }

        
        public bool CanExecute(object? parameter) {
            return true;
        }

        public void Execute(object? parameter) {
            // Having no project counts as nothing to lose, so the new project is created directly.
            if (ProjectWindow.Project != null && ProjectWindow.Project.HasUnsavedChanges) {
                ProjectWindow.ShowUnsavedChangesPopup(() => {
                    ProjectWindow.NewProject();
                }, null); 
            }
            else
                ProjectWindow.NewProject();
        }
    }
}
