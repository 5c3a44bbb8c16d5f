/*
 * Applies a LUT choice to the clips among the selected items. For the custom LUT with no known
 * path, it first asks for a .cube file through the window's storage provider. It then checks that
 * the license's LUT library can load the file, and only applies it if so. In every other case it
 * applies the stored LUT and path directly.
 */
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;
using Octopus.Colori.UI.Windows;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands
{
    public class ChangeLut :
        AsyncCommand,
        ICommand
    {
        private Lut Lut { get; set; }

        /// <summary>
        /// Null until a custom file is picked and loads; once set, later executions apply that file
        /// without showing the picker again.
        /// </summary>
        private Uri? CustomLutPath { get; set; }

        private IActions Actions { get; set; }

        private IProjectWindow ProjectWindow { get; set; }

        private ILicense License { get; set; }

        public event EventHandler? CanExecuteChanged;

        public ChangeLut(IProjectWindow projectWindow, ILicense license, IActions actions, Lut lut, Uri? customLutPath = null)
        {
            this.License = license;
            this.ProjectWindow = projectWindow;
            this.Lut = lut;
            this.CustomLutPath = customLutPath;
            this.Actions = actions;
        }

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        protected async override Task ExecuteAsync(object? parameter)
        {
            if (parameter is IReadOnlyList<IItem> items)
            {
                if (this.Lut == Lut.Custom && this.CustomLutPath == null)
                {
                    var result = await (this.ProjectWindow as Avalonia.Controls.Window)!.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions() { Title = "Select a LUT", AllowMultiple = false, FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("LUT") { Patterns = ["*.cube"] }] });
                    // An empty result means the picker was dismissed, and nothing is applied.
                    if (result.Any())
                    {
                        var selectedPath = result[0].Path;
                        // A null from CustomLut means the file could not be used, so a popup is
                        // shown instead of a correction.
                        if (License.Correction.LutLibrary.CustomLut(selectedPath) != null)
                        {
                            this.CustomLutPath = selectedPath;
                            this.Actions.Do(new Core.Actions.Correction(items.OfType<IClip>().ToList(), new Correction.ChangeLut(this.Lut, this.CustomLutPath)));
                        }
                        else
                        {
                            this.ProjectWindow.ShowPopup("Unable to load selected LUT", "Invalid LUT file");
                        }
                    }
                }
                else
                {
                    // Covers built-in LUTs and a custom LUT whose path is already known, including
                    // one given to the constructor.
                    this.Actions.Do(new Core.Actions.Correction(items.OfType<IClip>().ToList(), new Correction.ChangeLut(this.Lut, this.CustomLutPath)));
                }
            }

        }
    }
}
