/*
 * Puts a fixed set of effects on the application's clipboard; the parameter is ignored and the
 * command is always enabled.
 */
using Octopus.Colori.Core;
using Octopus.Colori.Correction;
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands
{
    public class CopyEffects :
        ICommand
    {
        /// <summary>
        /// Effects to be copied in a clipboard operation.
        /// </summary>
        private IReadOnlySet<IEffect> Effects { get; }

        private IApplication Application { get; }

        public event EventHandler? CanExecuteChanged;

        public CopyEffects(IApplication application, IReadOnlySet<IEffect> effects)
        {
            Application = application;
            this.Effects = effects;
        }

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        public void Execute(object? parameter)
        {
            // Each execution replaces whatever the clipboard held with a new Clipboard.Effects
            // that wraps the set given to the constructor.
            this.Application.Clipboard = new Clipboard.Effects(this.Effects);
        }
    }
}
