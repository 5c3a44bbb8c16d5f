/*
 * Resets the correction state of the image clips in the parameter list as one Correction action;
 * items that are not IImageClip are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;

namespace Octopus.Colori.UI.Commands;

internal class ResetCorrectionState : ICommand
{
    private IActions Actions { get; }
    private IApplication Application { get; }

    public ResetCorrectionState(IApplication application, IActions actions)
    {
        this.Application = application;
        this.Actions = actions;
    }

    public bool CanExecute(object? parameter)
    {
        if (parameter is IReadOnlyList<IItem> items)
        {
            // Enabled only when at least one image clip has pending correction changes; an empty
            // list, or one with no image clips, gives false.
            return items.OfType<IImageClip>().Any(c => c.CorrectionState.HasChanges);
        }

        return false;
    }

    public event EventHandler? CanExecuteChanged;

    public void Execute(object? parameter)
    {
        if (parameter is IReadOnlyList<IItem> items)
        {
            if (items.OfType<IImageClip>().Any(c => c.CorrectionState.HasChanges))
            {
                // All image clips in the list are passed, including those without changes.
                this.Actions.Do(new Core.Actions.Correction(items.OfType<IImageClip>().ToList(), new Correction.ResetState()));
            }
        }
    }
}
