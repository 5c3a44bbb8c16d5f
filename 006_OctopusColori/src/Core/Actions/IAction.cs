/*
 * Declares an undoable action with a name, a Do that returns a bool, Undo and Done, plus a history
 * that runs, undoes, redoes and clears actions and raises events when undo or redo availability
 * changes.
 */
namespace Octopus.Colori.Core.Actions
{
    public interface IAction
    {
        string Name { get; }
        bool Do();
        void Undo();
        bool Done { get; }
    }

    public interface IActions
    {
        bool CanUndo { get; }
        bool CanRedo { get; }

        event EventHandler CanUndoChanged;
        event EventHandler CanRedoChanged;
        event EventHandler<IAction> UndoChanged;
        event EventHandler<IAction> RedoChanged;

        bool Do(IAction action);
        void Undo();
        void Redo();
        void Clear();
    }
}
