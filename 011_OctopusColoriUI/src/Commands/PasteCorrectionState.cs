/*
 * Pastes a correction state held on the application clipboard onto the clips in the current
 * selection. CanExecute and Execute check the same conditions: the clipboard must hold a
 * CorrectionState, and the parameter must be an item list with at least one clip. A Correction
 * action with PasteState built from the state's data is then run on exactly those clips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Correction;
using Octopus.Colori.UI.Clipboard;

namespace Octopus.Colori.UI.Commands {
    internal class PasteCorrectionState : ICommand {
        public event EventHandler? CanExecuteChanged;


        private IActions Actions { get; }

        private IApplication Application { get; }


        public PasteCorrectionState(IApplication application, IActions actions) {
            Application = application;
            Actions = actions;
        }
        
        public bool CanExecute(object? parameter) {
            // Any other clipboard content, or a parameter that is not an item list, disables the
            // command.
            if (Application.Clipboard is CorrectionState) {
                if (parameter is IReadOnlyList<Core.Project.IItem> items) {
                    return items.OfType<Core.Project.IClip>().Any();
                }
            }
            return false;
        }

        public void Execute(object? parameter) {
            if (Application.Clipboard is CorrectionState state) {
                if (parameter is IReadOnlyList<Core.Project.IItem> items)
                    if (items.OfType<Core.Project.IClip>().Any())
                        Actions.Do(new Core.Actions.Correction(items.OfType<Core.Project.IClip>().ToList(),new PasteState(state.Data)));
            }
        }
    }
}
