/*
 * Adds one custom effect to every clip among the selected items, sending a single correction
 * action through IActions.Do.
 */
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;
using System.Linq;
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands
{
    public class AddEffect :
        ICommand
    {
        private Func<ICustomEffect> EffectProvider { get; set; }
        private ICustomEffect? Effect { get; set; }
        
        private IActions Actions { get; set; }

        public event EventHandler? CanExecuteChanged;

        public AddEffect(IActions actions, Func<ICustomEffect> effectProvider)
        {
            this.EffectProvider = effectProvider;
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
                // The provider runs only on the first execution; every later execution reuses that
                // same effect instance.
                this.Effect ??= this.EffectProvider();
                // Items that are not clips are filtered out, and a parameter that is not an item
                // list does nothing.
                this.Actions.Do(new Core.Actions.Correction(items.OfType<IClip>().ToList(), new AddEffects(this.Effect, "Add")));
            }
        }

    }
}
