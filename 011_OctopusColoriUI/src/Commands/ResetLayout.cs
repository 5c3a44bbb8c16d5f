/*
 * Enables a layout reset once the project window's interface bounds have changed, and disables it
 * again after the reset.
 */
using System;
using System.Windows.Input;
using Avalonia;

namespace Octopus.Colori.UI.Commands;

public class ResetLayout : ICommand
{
	public Windows.IProjectWindow ProjectWindow { get; private set; }
	private bool CanReset { get; set; }
	
    public ResetLayout(Windows.IProjectWindow window)
    {
		this.ProjectWindow = window;
		
		this.ProjectWindow.InterfaceBoundsChanged += this.OnInterfaceBoundsChanged;
    }
	
	public bool CanExecute(object? parameter)
    {
        return this.CanReset;
    }

    public event EventHandler? CanExecuteChanged;

    public void Execute(object? parameter)
	{
		// OnReset is attached before resetting. Handlers run in subscription order, so on the next
		// bounds change OnInterfaceBoundsChanged sets CanReset to true first, then OnReset clears
		// it and detaches itself.
		this.ProjectWindow.InterfaceBoundsChanged += this.OnReset;
		this.ProjectWindow.ResetInterfaceLayout();
	}
	
	private void OnInterfaceBoundsChanged(object? sender, Rect e)
	{
		this.CanReset = true;
		this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
	}
	
	private void OnReset(object? sender, Rect e)
	{
		this.CanReset = false;
		this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		this.ProjectWindow.InterfaceBoundsChanged -= this.OnReset;
	}
}
