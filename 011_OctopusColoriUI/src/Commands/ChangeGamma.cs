/*
 * Applies a gamma space fixed at construction to every clip among the selected items, as one
 * correction action passed to IActions.Do.
 */
using Octopus.Colori.Correction;
using Octopus.Colori.Core.Actions;
using System.Linq;
using System.Windows.Input;
using Octopus.Colori.Core.Project;

namespace Octopus.Colori.UI.Commands
{
    public class ChangeGamma :
        ICommand
    {
        /// <summary>
        /// May be null; it is passed unchanged to the gamma correction.
        /// </summary>
        private GammaSpace? GammaSpace { get; set; }

        private IActions Actions { get; set; }

        public event EventHandler? CanExecuteChanged;

        public ChangeGamma(IActions actions, GammaSpace? gammaSpace)
        {
            this.GammaSpace = gammaSpace;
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
                // Items that are not clips are dropped, and a parameter that is not an item list
                // does nothing.
                this.Actions.Do(new Core.Actions.Correction(items.OfType<IClip>().ToList(), new Correction.ChangeGamma(this.GammaSpace)));
            }
        }
    }
}
