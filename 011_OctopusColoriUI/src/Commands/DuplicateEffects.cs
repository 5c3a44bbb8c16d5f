/*
 * Adds clones of a fixed set of custom effects to the clips among the selected items, as one
 * correction action labelled "Duplicate".
 */
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;
using System.Linq;
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands
{
    public class DuplicateEffects :
        ICommand
    {
        /// <summary>
        /// Effects to be duplicated.
        /// </summary>
        private IReadOnlySet<ICustomEffect> Effects { get; }

        private IActions Actions { get; }

        private IApplication Application { get; }

        public event EventHandler? CanExecuteChanged;

        public DuplicateEffects(IApplication application, IActions actions, IReadOnlySet<ICustomEffect> effects)
        {
            Application = application;
            this.Effects = effects;
            this.Actions = actions;
        }

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        public void Execute(object? parameter)
        {
            if (parameter is IReadOnlyList<IItem> items)
            {
                // Cloning happens on each execution, so repeated runs add fresh instances and
                // never the originals. The cast throws if a clone is not an ICustomEffect.
                var newEffects = this.Effects.Select(e => (ICustomEffect)e.Clone()).ToHashSet();
                this.Actions.Do(new Core.Actions.Correction(items.OfType<IClip>().ToList(), new AddEffects(newEffects, "Duplicate")));
            }
        }

    }
}
