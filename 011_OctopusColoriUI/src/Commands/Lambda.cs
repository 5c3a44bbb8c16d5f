/*
 * Wraps a plain Action as an ICommand that is always enabled and ignores its parameter; a null
 * action makes Execute do nothing.
 */
using System;
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands {
    public class Lambda : ICommand {
        public event EventHandler? CanExecuteChanged;
        

        private Action? Action { get; set; }


        public Lambda(Action? action) {
            Action = action;
        }
        
        public bool CanExecute(object? parameter) {
            return true;
        }

        public void Execute(object? parameter) {
            Action?.Invoke();
        }
    }
}
