/*
 * Switches the monitor's zoom mode to the ZoomMode passed as parameter.
 */
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands
{
    public class ChangeZoomMode :
        ICommand
    {
        private OpenGL.Monitor Monitor { get; }

        public ChangeZoomMode(OpenGL.Monitor monitor)
        {
            this.Monitor = monitor;
        }

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        public void Execute(object? parameter)
        {
            // Any parameter that is not a ZoomMode, including null, is ignored.
            if (parameter is ZoomMode mode)
            {
                this.Monitor.ZoomState.Change(mode);
            }
        }

        public event EventHandler? CanExecuteChanged;
    }
}
