/*
 * Undo command that gives the focused TextBox's own undo priority over the project action history,
 * so text edits are undone before project changes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System.Windows.Input;
using Octopus.Colori.Core.Actions;

namespace Octopus.Colori.UI.Commands;

public class Undo : ICommand
{
    public event EventHandler? CanExecuteChanged;
    
    private IActions Actions { get; set; }
    private IFocusManager FocusManager { get; set; }
    
    public Undo(IFocusManager focusManager, IActions actions)
    {
        this.FocusManager = focusManager;
        this.Actions = actions;

        // Forwarding CanUndoChanged lets bound controls re-query CanExecute when history undo
        // availability changes; changes in a text box's CanUndo raise no event here.
        this.Actions.CanUndoChanged += (s, e) => this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool CanExecute(object? parameter)
    {
        var textBox = this.FocusManager.GetFocusedElement() as TextBox;
        if (textBox != null && textBox.CanUndo) return true;
        
        return this.Actions.CanUndo;
    }

    public void Execute(object? parameter)
    {
        // Repeats the check in CanExecute so that Execute acts on the same target CanExecute
        // reported.
        var textBox = this.FocusManager.GetFocusedElement() as TextBox;
        if (textBox != null && textBox.CanUndo)
        {
            textBox.Undo();
            return;
        }
        
        this.Actions.Undo();
    }
}
