using System.Windows.Input;

namespace Octopus.Colori.UI.Commands
{
    /// <summary>
    /// Command that runs the application's update check on demand.
    /// </summary>
    public class CheckForUpdates :
        AsyncCommand,
        ICommand
    {
        public event EventHandler? CanExecuteChanged;

        private Windows.IProjectWindow Window { get; }

        public CheckForUpdates(Windows.IProjectWindow window)
        {
            this.Window = window;
        }

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        protected async override Task ExecuteAsync(object? parameter)
        {
            // Passing interactive marks this as a user request, as opposed to an automatic check.
            await App.Instance.CheckForUpdates(this.Window, interactive: true);
        }
    }
}
