/*
 * Adds one effect file, picked by the user, to the clips among the selected items. The picker is
 * limited to the extension given at construction. The picked path becomes an Entry, which is
 * wrapped in a PromptEffect backed by the shared effect cache and applied through a Correction
 * action with AddEffects labelled "Add". Nothing happens unless the parameter is a read-only list
 * of project items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.UI.Windows;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects.Library;

namespace Octopus.Colori.UI.Commands {
    public class ImportEffect : AsyncCommand, ICommand {
        public event EventHandler? CanExecuteChanged;


        private IProjectWindow ProjectWindow { get; }

        private string FileExtension { get; }

        private IActions Actions { get; }

        private IEffectCache EffectCache { get; }


        public ImportEffect(IProjectWindow projectWindow, IEffectCache effectCache, IActions actions, string fileExtension) {
            this.ProjectWindow = projectWindow;
            FileExtension = fileExtension;
            Actions = actions;
            EffectCache = effectCache;
        }
        
        public bool CanExecute(object? parameter) {
            return true;
        }

        protected override async Task ExecuteAsync(object? parameter) {
            // Items that are not clips are filtered out when the action is built; a list with no
            // clips still passes an empty clip list.
            if (parameter is IReadOnlyList<Core.Project.IItem> items) {
                // With an extension of "abc" the only pattern offered is "*.abc".
                var fileTypes = new FilePickerFileType[]{ new("Colori Effect") { Patterns = new string[]{ $"*.{FileExtension}"}, } };
                var imports = await (ProjectWindow as Avalonia.Controls.Window)!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions{ Title = "Import Colori Effect", AllowMultiple = false, FileTypeFilter = fileTypes });
                // Cancelling the picker returns no files, so no action is recorded.
                if (imports.Any()) {
                    var entry = new Entry(imports.First().Path);
                    var effect = new PromptEffect(entry, EffectCache);
                    Actions.Do(new Core.Actions.Correction(items.OfType<Core.Project.IClip>().ToList(), new AddEffects(effect, "Add")));
                }
            }
        }
    }
}
