/*
 * Wraps a task-returning delegate as an always-enabled command; the parameter is ignored, and
 * exceptions from the delegate reach the trace log through AsyncCommand.Execute.
 */
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands
{
    public class AsyncLambda :
        AsyncCommand,
        ICommand
    {
        private Func<Task> Action { get; }

        public event EventHandler? CanExecuteChanged;

        public AsyncLambda(Func<Task> action)
        {
            this.Action = action;
        }

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        protected async override Task ExecuteAsync(object? parameter)
        {
            await this.Action();
        }
    }
}
