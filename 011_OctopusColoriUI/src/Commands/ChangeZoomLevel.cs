/*
 * Sets the monitor's zoom to a given percentage and switches it to free zoom mode.
 */
using OpenTK.Mathematics;
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands
{
    public class ChangeZoomLevel :
        ICommand
    {
        private OpenGL.Monitor Monitor { get; }

        public ChangeZoomLevel(OpenGL.Monitor monitor)
        {
            this.Monitor = monitor;
        }

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        public void Execute(object? parameter)
        {
            // Only a boxed float matches, so an int or double parameter does nothing.
            if (parameter is float level)
            {
                this.Monitor.ZoomState.Change(null, percent: level, mode: ZoomMode.Free);
            }
        }

        public event EventHandler? CanExecuteChanged;
    }
}
