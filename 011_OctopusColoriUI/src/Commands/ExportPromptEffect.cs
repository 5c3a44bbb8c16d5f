/*
 * Exports a prompt effect to a file with a configured extension. CanExecute requires a
 * PromptEffect that has a source and a non-empty prompt. ExecuteAsync suggests the effect's name
 * as the file name and passes the chosen path to Entry.Serialise.
 */
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects.Library;
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands
{
    public class ExportPromptEffect :
        AsyncCommand,
        ICommand
    {
        private string FileExtension { get; set; }

        private ProjectWindow ProjectWindow { get; set; }

        /// <summary>
        /// When true, the chosen file name without its extension is passed to Serialise as the
        /// name; otherwise null is passed.
        /// </summary>
        private bool FilenameIsTitle { get; }

        private ControlValueSerialization ControlValueSerialization { get; }

        public event EventHandler? CanExecuteChanged;

        public ExportPromptEffect(ProjectWindow window, string fileExtension, ControlValueSerialization controlValueSerialization, bool filenameIsTitle = false)
        {
            this.ProjectWindow = window;
            this.FileExtension = fileExtension;
            this.FilenameIsTitle = filenameIsTitle;
            this.ControlValueSerialization = controlValueSerialization;
        }

        public bool CanExecute(object? parameter)
        {
            if (parameter is PromptEffect promptEffect)
            {
                if (promptEffect.Source != null)
                {
                    // An effect with a source but a null or empty prompt cannot be exported.
                    return !string.IsNullOrEmpty(promptEffect.Prompt);
                }
            }

            return false;
        }

        protected async override Task ExecuteAsync(object? parameter)
        {
            if (parameter is PromptEffect promptEffect)
            {
                // Any exception from the picker or from serialising is reported in a generic popup
                // and does not reach AsyncCommand's trace log.
                try
                {

                    var result = await this.ProjectWindow.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions()
                    {
                        Title = "Export Colori Effect",
                        SuggestedFileName = promptEffect.Name + "." + this.FileExtension,
                        DefaultExtension = this.FileExtension,
                        FileTypeChoices = [new Avalonia.Platform.Storage.FilePickerFileType($"Colori Effect") { Patterns = [$"*.{this.FileExtension}"] }]
                    });

                    if (result is not null)
                    {
                        // For example, with FilenameIsTitle set, saving to a file named warm plus
                        // the extension passes the name "warm".
                        string? name = this.FilenameIsTitle ? System.IO.Path.GetFileNameWithoutExtension(result.Path.LocalPath) : null;
                        Uri uri = result.Path;
                        // Serialise takes the path by reference and may replace it.
                        Entry.Serialise(promptEffect, ref uri, this.ControlValueSerialization, name);
                    }
                }
                catch
                {
                    this.ProjectWindow.ShowPopup("Unable to export effect");
                }
            }
        }
    }
}
