/*
 * Removes a fixed set of custom effects from the clips among the selected items. Only when that
 * action succeeds does it put the same effects on the application clipboard.
 */
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;
using System.Linq;
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands
{
    public class CutEffects :
        ICommand
    {
        /// <summary>
        /// Effects to be copied and removed in a cut operation.
        /// </summary>
        private IReadOnlySet<ICustomEffect> Effects { get; }

        private IActions Actions { get; }

        private IApplication Application { get; }

        public event EventHandler? CanExecuteChanged;

        public CutEffects(IApplication application, IActions actions, IReadOnlySet<ICustomEffect> effects)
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
                // The clipboard is updated only when IActions.Do returns true, so a rejected
                // removal leaves the previous clipboard contents in place.
                if (this.Actions.Do(new Core.Actions.Correction(items.OfType<IClip>().ToList(), new Octopus.Colori.Correction.RemoveEffects(this.Effects, "Cut"))))
                {
                    // Stored as Clipboard.CustomEffects, not the Effects wrapper used for copying,
                    // which matches the ICustomEffect set held here.
                    this.Application.Clipboard = new Clipboard.CustomEffects(this.Effects);
                }
            }
        }

    }
}
