/*
 * Forwards Select All to the project window's panel group. The panel group decides whether the
 * command is enabled and raises CanSelectAllChanged so the command can re-query its state.
 */
using System;
using System.Windows.Input;
using Octopus.Colori.UI.Panels;

namespace Octopus.Colori.UI.Commands;

public class SelectAll : ICommand
{
	private ProjectWindow ProjectWindow { get; }

    public SelectAll(ProjectWindow projectWindow)
    {
        this.ProjectWindow = projectWindow;
		
		this.ProjectWindow.PanelGroup.CanSelectAllChanged += (s, e) => this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
	
	public bool CanExecute(object? parameter)
    {
        return this.ProjectWindow.PanelGroup.CanSelectAll;
    }

    public event EventHandler? CanExecuteChanged;

    public void Execute(object? parameter)
    {
		this.ProjectWindow.PanelGroup.SelectAll();
    }
}
