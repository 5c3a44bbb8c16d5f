/*
 * Shows one choice control of an effect as a labelled drop-down, and turns a picked option into an
 * undoable correction on the target clip. The constructor subscribes to the clip's
 * correction-state changes and sets the first text. Menu commands never write Control.Value
 * themselves; they go through Actions.Do. The shown text is refreshed only when a matching state
 * change arrives: a single or batched edit of this control, a merge of the same effect type, or a
 * toggle, which sets the enabled state instead.
 */
using System;
using Avalonia.Controls;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Core.Project;
using CorrectionControls = Octopus.Colori.Correction.Effects.Controls;
using Octopus.Colori.Core.Actions;

namespace Octopus.Colori.UI.Panels.Effects.Controls;

public class Choice : DropDown
{
    IImageClip TargetClip { get; }
    IActions Actions { get; }
    IEffect Effect { get; }
    CorrectionControls.Choice Control { get; }

    public Choice(IEffect effect, CorrectionControls.Choice choice, IImageClip targetClip, IActions actions) : base(choice.Id, choice.Label)
    {
        TargetClip = targetClip;
        Actions = actions;
        Effect = effect;
        Control = choice;

        TargetClip.CorrectionState.StateChanged += OnTargetCorrectionChange;
        UpdateValueString();
    }

    protected override ContextMenu? ProvideMenu(Octopus.Colori.UI.DropDown dropDown)
    {
        var menu = new ContextMenu();

        for (int i = 0; i < Control.Options.Count; i++)
        {
            // C# shares one `for` variable across all iterations, so each lambda needs its own
            // copy; with `i` every command would see the final count.
            var optionIndex = i;
            menu.Items.Add(new MenuItem()
            {
                Header = Control.Options[optionIndex],
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = optionIndex == Control.Value,
                Command = new Commands.Lambda(() =>
                {
                    // Picking the option that is already selected records no action.
                    if (Control.Value != optionIndex)
                    {
                        // The change carries the old and new option index. For example, with Value
                        // 1 and the third entry clicked, this records 1 → 2.
                        Actions.Do(new Core.Actions.Correction(new[] { TargetClip }, new ModifyEffect(Effect, Control, Control.Value, optionIndex)));
                    }
                })
            });
        }

        return menu;
    }

    private void OnTargetCorrectionChange(object? sender, IStateChange change)
    {
        switch (change)
        {
            case ModifyEffect modifyEffect:
                // Only edits to this effect instance that touch this very control refresh the
                // text.
                if (modifyEffect.Effect == Effect && modifyEffect.AffectedControls.Contains(Control))
                {
                    UpdateValueString();
                }
                break;

            case ModifyEffects modifyEffects:
                var modifyChange = modifyEffects.Changes.FirstOrDefault(c => c.Effect == Effect && c.AffectedControls.Contains(Control));
                if (modifyChange != null)
                {
                    UpdateValueString();
                }
                break;

            case MergeEffects mergeEffects:
                // Merges match by effect type, not instance, and the text is read back from
                // Control.
                if (mergeEffects.Merge.Any(i => i.GetType() == Effect.GetType()))
                {
                    UpdateValueString();
                }
                break;

            case ToggleEffects toggleChange:
                if (toggleChange.Effects.Contains(Effect))
                {
                    IsEnabled = !Effect.Bypass;
                }
                break;
        }
    }

    void UpdateValueString()
    {
        // Control.Value is used as an index into Options, so it must lie inside that list.
        DropDown.Value.Text = Control.Options[Control.Value];
    }
}
