/*
 * Command that applies a toggle of a fixed effect set to the selected clips, recording it as a
 * Correction action through IActions so it goes through the action history.
 */
using System.Windows.Input;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;

namespace Octopus.Colori.UI.Commands;

public class ToggleEffects : ICommand
{
    public event EventHandler? CanExecuteChanged;
    
    private IReadOnlySet<IEffect> Effects { get; set; }
    private IActions Actions { get; set; }

    public ToggleEffects(IActions actions, IReadOnlySet<IEffect> effects)
    {
        this.Effects = effects;
        this.Actions = actions;
    }
    
    /// <summary>
    /// Convenience overload that wraps one effect in a single-element set.
    /// </summary>
    public ToggleEffects(IActions actions, IEffect effect)
    {
        this.Effects = new HashSet<IEffect>{ effect };
        this.Actions = actions;
    }

    public bool CanExecute(object? parameter)
    {
        return true;
    }

    public void Execute(object? parameter)
    {
        // A parameter that is not an IReadOnlyList<IItem>, including null, makes Execute do
        // nothing; OfType<IClip> drops selected items that are not clips.
        var selectedItems = parameter as IReadOnlyList<IItem>;
        if (selectedItems != null)
        {
            this.Actions.Do(new Core.Actions.Correction(
                selectedItems.OfType<IClip>().ToList(),
                new Correction.ToggleEffects(this.Effects)
            ));
        }
    }
}
