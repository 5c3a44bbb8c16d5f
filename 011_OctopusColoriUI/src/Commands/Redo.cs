/*
 * Redoes either the focused text box's last edit or the last undone project action. Text-box redo
 * takes priority whenever the focused element is a TextBox that can redo; otherwise the action
 * history is used. The history's CanRedoChanged event is forwarded as CanExecuteChanged.
 */
using System;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Octopus.Colori.Core.Actions;

namespace Octopus.Colori.UI.Commands {
    public class Redo : ICommand {
        public event EventHandler? CanExecuteChanged;


        private IActions Actions { get; set; }

        private IFocusManager FocusManager { get; set; }


        public Redo(IFocusManager focusManager, IActions actions) {
            FocusManager = focusManager;
            Actions = actions;
            Actions.CanRedoChanged += (s, e) => {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        public bool CanExecute(object? parameter) {
            // The same focus test is repeated in Execute, so the check and the action use the same
            // target.
            if (FocusManager.GetFocusedElement() is TextBox text && text.CanRedo)
                return true;
            return Actions.CanRedo;
        }

        public void Execute(object? parameter) {
            if (FocusManager.GetFocusedElement() is TextBox text && text.CanRedo)
                text.Redo();
            else
                Actions.Redo();
        }
    }
}
