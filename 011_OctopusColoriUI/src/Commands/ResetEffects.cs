/*
 * Resets a fixed set of effects to their defaults on the clips in the parameter list through one
 * Correction action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;

namespace Octopus.Colori.UI.Commands;

public class ResetEffects : ICommand
{
    private IReadOnlySet<IEffect> Effects { get; }

    private IActions Actions { get; }

    public ResetEffects(IActions actions, IReadOnlySet<IEffect> effects)
    {
        this.Effects = effects;
        this.Actions = actions;
    }
    public bool CanExecute(object? parameter)
    {
        // Enabled while any effect in the set differs from its defaults; the parameter is not
        // consulted.
        return this.Effects.Any(e => !e.IsDefaults);
    }

    public event EventHandler? CanExecuteChanged;

    public void Execute(object? parameter)
    {
        if (parameter is IReadOnlyList<IItem> items)
        {
            // A set of at most one effect goes through ResetEffect on its first member; larger
            // sets use ResetEffects.
            this.Actions.Do(new Core.Actions.Correction(items.OfType<IClip>().ToList(),
                this.Effects.Count <= 1 ? new Correction.ResetEffect(this.Effects.First()) : new Correction.ResetEffects(this.Effects)));
        }
    }
}
