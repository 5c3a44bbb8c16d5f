/*
 * Removes a fixed set of custom effects from the clips passed as the command parameter, recording
 * the change as one Correction action labelled "Remove".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;

namespace Octopus.Colori.UI.Commands;

public class RemoveEffects : ICommand
{
    private IReadOnlySet<ICustomEffect> Effects { get; set; }

    private IActions Actions { get; set; }

    public RemoveEffects(IActions actions, IReadOnlySet<ICustomEffect> effects)
    {
        this.Effects = effects;
        this.Actions = actions;
    }
    public bool CanExecute(object? parameter)
    {
        // Always enabled; a parameter that is not a list of items makes Execute do nothing, and
        // non-clip items in the list are filtered out.
        return true;
    }

    public event EventHandler? CanExecuteChanged;

    public void Execute(object? parameter)
    {
        if (parameter is IReadOnlyList<IItem> items)
        {
            this.Actions.Do(new Core.Actions.Correction(items.OfType<IClip>().ToList(),
                new Correction.RemoveEffects(this.Effects, "Remove")));
        }
    }
}
