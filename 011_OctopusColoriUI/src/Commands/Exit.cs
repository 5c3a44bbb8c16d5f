/*
 * Asks the Avalonia classic desktop lifetime to shut down. With no current application, or under
 * any other lifetime, it does nothing.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands
{
    public class Exit :
        ICommand
    {
        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        public void Execute(object? parameter)
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.TryShutdown();
            }
        }
    }
}
