/*
 * Imports media files into the open project, creating a project first when none is open. The file
 * list comes either from a Uri passed as the command parameter, checked for existence on disk, or
 * from a multi-select file picker filtered by the formats the license supports. The window can
 * then veto the list before a core Import action is run through the window's action history.
 * ImportInProgress is true while that action runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.UI.Windows;

namespace Octopus.Colori.UI.Commands {
    public class Import : AsyncCommand, ICommand {
        public event EventHandler? CanExecuteChanged;

        /// <summary>
        /// Set to true just before the core import action is run and back to false right after Do
        /// returns.
        /// </summary>
        public bool ImportInProgress { get; private set; } = false;
        
        private IProjectWindow ProjectWindow { get; set; }

        private ILicense License { get; set; }


        public Import(ILicense licence, IProjectWindow projectWindow) {
            this.ProjectWindow = projectWindow;
            License = licence;
        }


        public bool CanExecute(object? parameter) {
            return true;
        }

        protected override async Task ExecuteAsync(object? parameter) {
            var paths = new List<Uri>();
            // A Uri parameter skips the picker. If the file is missing, an error popup is shown
            // and the list stays empty, so nothing else happens.
            if (parameter is Uri uriParameter) {
                if (File.Exists(uriParameter.LocalPath)) {
                    paths.Add(uriParameter);
                }
                else {
                    ProjectWindow.ShowPopup($"Failed to import '{uriParameter.LocalPath}'.\nThe file does not exist", "Import Error");
                }
            }
            else {
                var fileTypes = FilePicker.FormatFileTypes(License.SupportedFormats);
                // The picker needs an Avalonia Window's StorageProvider, so the project window
                // must be a Window at runtime; the null-forgiving cast relies on that.
                var provider = (ProjectWindow as Avalonia.Controls.Window)!.StorageProvider;
                var results = await provider.OpenFilePickerAsync(new FilePickerOpenOptions{ Title = "Import", AllowMultiple = true, FileTypeFilter = fileTypes });
                foreach (var file in results)
                    paths.Add(file.Path);
            }
            // An empty list, from a cancelled picker or a missing file, ends the command without
            // changes.
            if (paths.Count > 0) {
                if (!ProjectWindow.CheckMediaForImport(paths)) 
                    return;
                // Creating a project here makes Project non-null for the action below, which is
                // why it is dereferenced with !.
                if (ProjectWindow.Project == null) 
                    ProjectWindow.NewProject();
                ImportInProgress = true;
                var action = new Octopus.Colori.Core.Actions.Import(License, ProjectWindow.Project!, paths, App.Instance.Session.RecentImports);
                // A false result from Do is reported to the user as invalid media.
                if (!ProjectWindow.Actions.Do(action)) {
                    ProjectWindow.ShowPopup("Failed to import invalid media", "Invalid Media");
                }
                ImportInProgress = false;
            }
        }
    }
}
