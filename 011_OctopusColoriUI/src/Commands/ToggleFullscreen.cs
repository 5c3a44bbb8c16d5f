/*
 * Command that flips the project window's Fullscreen flag on each execution; the parameter is
 * ignored and CanExecute always returns true.
 */
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands;

public class ToggleFullscreen : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public Windows.IProjectWindow ProjectWindow { get; private set; }

    public ToggleFullscreen(Windows.IProjectWindow window)
    {
        this.ProjectWindow = window;
    }

    public bool CanExecute(object? parameter)
    {
        return true;
    }

    public void Execute(object? parameter)
    {
        this.ProjectWindow.Fullscreen = !this.ProjectWindow.Fullscreen;
    }
}
