/*
 * Removes a set of items from their parents as an undoable action, and puts each back with
 * AddItems on undo.
 */
using System.Collections.Generic;
using Octopus.Colori.Core.Project;

namespace Octopus.Colori.Core.Actions
{
    public class Remove : IAction
    {
        public string Name { get => "Remove"; }

        public bool Done { get; private set; }

        private IReadOnlyCollection<IItem> ItemsToRemove { get; }

        public Remove(IReadOnlyCollection<IItem> itemsToRemove)
        {
            Done = false;
            // A copy is taken, so later changes to the caller's collection do not change what Undo
            // restores.
            ItemsToRemove = new List<IItem>(itemsToRemove);
        }

        public bool Do()
        {
            foreach (var item in ItemsToRemove)
            {
                item.Parent!.RemoveItems([item]);
            }
            Done = true;
            return Done;
        }
        public void Undo()
        {
            foreach (var item in ItemsToRemove)
            {
                // This needs each item's Parent to still point to its former container after
                // removal.
                item.Parent!.AddItems([item], false);
            }
            Done = false;
        }
    }
}
