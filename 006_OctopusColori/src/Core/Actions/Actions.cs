/*
 * Keeps an undo/redo history of IAction objects in two stacks. History holds performed actions,
 * most recent on top, and Future holds undone actions waiting for redo. Do runs an action and
 * records it only if it reports success; Undo and Redo move one action between the stacks. After
 * every mutation, CanUndoChanged and CanRedoChanged fire only if the matching flag actually
 * flipped. UndoChanged and RedoChanged then report the action now on top of each stack, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Colori.Core.Actions
{
    public class Actions : IActions
    {
        private Stack<IAction> History { get; set; }

        private Stack<IAction> Future { get; set; }

        public bool CanUndo { get => History.Count > 0; }

        public bool CanRedo { get => Future.Count > 0; }

        public event EventHandler? CanUndoChanged;

        public event EventHandler? CanRedoChanged;

        public event EventHandler<IAction?>? UndoChanged;

        public event EventHandler<IAction?>? RedoChanged;

        public Actions()
        {
            History = [];
            Future = [];
        }

        public bool Do(IAction action)
        {
            // The flags are captured before anything changes so InvokeUndoRedoChanged can compare
            // them. For example, the first successful Do on an empty history turns CanUndo from
            // false to true, so CanUndoChanged fires.
            var oldCanUndo = CanUndo;
            var oldCanRedo = CanRedo;
            if (action.Do())
            {
                History.Push(action);
                // A new action ends the redo chain, so every undone action is discarded.
                Future.Clear();
                InvokeUndoRedoChanged(oldCanUndo, oldCanRedo);
                UndoChanged?.Invoke(this, action);
                RedoChanged?.Invoke(this, default);
                return true;
            }
            return false;
        }

        public void Undo()
        {
            var oldCanUndo = CanUndo;
            var oldCanRedo = CanRedo;
            // Stack.Pop throws InvalidOperationException on an empty stack, so callers must check
            // CanUndo first.
            var action = History.Pop();
            action.Undo();
            Future.Push(action);
            InvokeUndoRedoChanged(oldCanUndo, oldCanRedo);
            UndoChanged?.Invoke(this, History.Any() ? History.Peek() : null);
            RedoChanged?.Invoke(this, action);
        }

        public void Redo()
        {
            var oldCanUndo = CanUndo;
            var oldCanRedo = CanRedo;
            // Like Undo, this needs CanRedo to be true, or Pop throws.
            var action = Future.Pop();
            action.Do();
            History.Push(action);
            InvokeUndoRedoChanged(oldCanUndo, oldCanRedo);
            UndoChanged?.Invoke(this, action);
            RedoChanged?.Invoke(this, Future.Any() ? Future.Peek() : null);
        }

        public void Clear()
        {
            var oldCanUndo = CanUndo;
            var oldCanRedo = CanRedo;
            History.Clear();
            Future.Clear();
            InvokeUndoRedoChanged(oldCanUndo, oldCanRedo);
            UndoChanged?.Invoke(this, default);
            RedoChanged?.Invoke(this, default);
        }

        /// <summary>
        /// Raises each availability event only on a real transition, so listeners are not told
        /// about unchanged state.
        /// </summary>
        private void InvokeUndoRedoChanged(bool oldCanUndo, bool oldCanRedo)
        {
            if (oldCanUndo != CanUndo)
            {
                CanUndoChanged?.Invoke(this, EventArgs.Empty);
            }
            if (oldCanRedo != CanRedo)
            {
                CanRedoChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
