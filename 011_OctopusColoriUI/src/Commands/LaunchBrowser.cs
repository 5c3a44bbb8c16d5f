/*
 * Opens a web address through the project window's browser call, taking the address as a string
 * command parameter and ignoring any other parameter.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Octopus.Colori.UI.Windows;

namespace Octopus.Colori.UI.Commands {
    public class LaunchBrowser : AsyncCommand, ICommand {
        public event EventHandler? CanExecuteChanged;


        private IProjectWindow Window { get; set; }


        public LaunchBrowser(IProjectWindow window) {
            Window = window;
        }

        
        public bool CanExecute(object? parameter) {
            return true;
        }

        protected override async Task ExecuteAsync(object? parameter) {
            // A string that is not an absolute URI makes the Uri constructor throw before the
            // browser is asked to open anything.
            if (parameter is string url) {
                await Window.OpenBrowserAsync(new Uri(url));
            }
        }
    }
}
