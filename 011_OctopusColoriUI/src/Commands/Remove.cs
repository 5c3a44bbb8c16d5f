/*
 * Removes the media panel's current selection through the action system. The command keeps the
 * selection reported by the panel's SelectedItemsChanged event. It raises CanExecuteChanged
 * whenever the selection, the panel state or the tree's focus changes, since all three feed
 * CanExecute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.UI.Panels;

namespace Octopus.Colori.UI.Commands;

public class Remove : ICommand
{
    private Panels.Media MediaPanel { get; set; }
    private ProjectWindow ProjectWindow { get; set; }
	private IReadOnlyCollection<IItem> RemoveableItems { get; set; }

	private IActions Actions { get; set; }

    public Remove(Panels.Media mediaPanel, ProjectWindow projectWindow, IActions actions)
    {
        this.MediaPanel = mediaPanel;
        this.Actions = actions;
        this.ProjectWindow = projectWindow;
        
        // Starts empty so CanExecute returns false until the panel reports a selection.
        this.RemoveableItems = [];

		mediaPanel.SelectedItemsChanged += (s, items) =>
		{
			this.RemoveableItems = items;
			this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		};
		mediaPanel.StateChanged += (Panels.Panel panel, State oldState, State newState) => this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		
		// The tree is only reached once the panel has loaded; losing its focus re-queries
		// CanExecute because focus is part of the check.
		mediaPanel.Loaded += (s, e) => 
		{ 
			mediaPanel.Tree.LostFocus += (a, b) => 
			{
				this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
			}; 
		};
		
		this.Actions = actions;
    }
    public bool CanExecute(object? parameter)
    {
		var focusedElement = this.ProjectWindow.FocusManager?.GetFocusedElement();
		// While a TextBox holds focus the command is disabled, whatever the selection.
		if (focusedElement is TextBox)
			return false;
			
        return this.RemoveableItems.Any() &&
            this.MediaPanel.State == State.Open;
    }

    public event EventHandler? CanExecuteChanged;

    public void Execute(object? parameter)
    {
		this.Actions.Do(new Core.Actions.Remove(this.RemoveableItems));
    }
}
