/*
 * Binds a colour control of an effect to a labelled colour picker. User picks become undoable
 * ModifyEffect corrections, and outside state changes are mirrored back into the picker. The
 * dropper-only constructor leaves Control null, so its value handlers are never subscribed and
 * only the toggle case does anything. Subclasses add their own pick handling. While the user moves
 * through colours, each selection is written straight into the control for a live preview, and the
 * value before the first one is kept in OldValue. The final pick then records one action from that
 * value.
 */
using System;
using Avalonia;
using Avalonia.Data;
using Octopus.Colori.Correction;
using Octopus.Colori.UI.Windows;
using OpenTK.Mathematics;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using CorrectionControls = Octopus.Colori.Correction.Effects.Controls;
using Octopus.Colori.UI.Commands;

namespace Octopus.Colori.UI.Panels.Effects.Controls;

public class ColorPicker : UI.ColorPickerWithLabel
{
    protected IEffect Effect { get; set; }
    public string Id { get; protected set; }
    /// <summary>
    /// Falls back to default(Color4) while the picker holds no colour.
    /// </summary>
    public Color4 Value => Picker.Value ?? default;

    IActions Actions { get; set; }
    Octopus.Colori.Correction.Effects.IColorControl? Control { get; set; }
    IImageClip TargetClip { get; set; }
    /// <summary>
    /// The control's value before the current selection sequence began; null between sequences.
    /// </summary>
    Color4? OldValue { get; set; }

    /// <summary>
    /// Raised after each non-null selection has been written into the control, for listeners that
    /// preview the colour.
    /// </summary>
    public event EventHandler<Color4>? ColorSelected;

    /// <summary>
    /// Creates a ColorPicker
    /// </summary>
    /// <param name="target">The ColorPicker's target is the visual region for picking a color</param>
    public ColorPicker(IEffect effect, IImageClip targetClip, IActions actions, ColorPickerSource target, string id, string title) : base(target, ColorPickerStyle.Dropper, title)
    {
        Actions = actions;
        Id = id;
        Margin = new Thickness(0, 2.5, 0, 2.5);

        Effect = effect;
        TargetClip = targetClip;

        TargetClip.CorrectionState.StateChanged += this.OnTargetCorrectionChange;

        IsEnabled = !Effect.Bypass;
    }
    public ColorPicker(IEffect effect, CorrectionControls.ColorPicker picker, IImageClip targetClip, IActions actions)
        : base(ColorPickerSource.Monitor, ColorPickerStyle.DropperAndSwatch, picker.Label)
    {
        Actions = actions;
        Id = picker.Id;
        Margin = new Thickness(0, 2.5, 0, 2.5);

        Effect = effect;
        Control = picker;
        // The start value is set before the handlers are subscribed, so it records no action.
        Picker.Value = picker.Value;

        TargetClip = targetClip;

        TargetClip.CorrectionState.StateChanged += this.OnTargetCorrectionChange;
        SubscribeToValueChanged();

        IsEnabled = !Effect.Bypass;
    }

    protected virtual void OnTargetCorrectionChange(object? sender, IStateChange change)
    {
        switch (change)
        {
            case ModifyEffect modifyEffect:
                if (modifyEffect.Effect == Effect && Control != null && modifyEffect.AffectedControls.Contains(Control))
                {
                    // Handlers are detached around this programmatic update, so that setting
                    // Picker.Value cannot fire them and record a new action.
                    UnsubscribeFromValueChanged();
                    Picker.Value = (Color4)modifyEffect.Values[Control];
                    SubscribeToValueChanged();
                }
                break;

            case ModifyEffects modifyEffects:
                if (Control != null)
                {
                    var modifyChange = modifyEffects.Changes.FirstOrDefault(c => c.Effect == Effect && c.AffectedControls.Contains(Control));
                    if (modifyChange != null)
                    {
                        UnsubscribeFromValueChanged();
                        Picker.Value = (Color4)modifyChange.Values[Control];
                        SubscribeToValueChanged();
                    }
                }
                break;

            case MergeEffects mergeEffects:
                // For merges the picker reads the control itself rather than a value from the
                // change.
                if (mergeEffects.Merge.Any(i => i.GetType() == Effect.GetType()) && Control != null)
                {
                    UnsubscribeFromValueChanged();
                    Picker.Value = Control.Value;
                    SubscribeToValueChanged();
                }
                break;

            case Octopus.Colori.Correction.ToggleEffects toggleChange:
                if (toggleChange.Effects.Contains(Effect))
                {
                    IsEnabled = !Effect.Bypass;
                }
                break;
        }
    }

    private void UnsubscribeFromValueChanged()
    {
        Picker.ColorPicked -= OnColorPicked;
        Picker.ColorSelected -= OnColorSelected;
    }

    private void SubscribeToValueChanged()
    {
        Picker.ColorPicked += OnColorPicked;
        Picker.ColorSelected += OnColorSelected;
    }

    private void OnColorPicked(object? sender, Color4? e)
    {
        if (Control != null && e != null)
        {
            // Example: the control is red, the user selects green and then blue, and OldValue
            // holds red. Picking blue then records red → blue. If no selection came first, the
            // control's current value is the old one.
            var old = OldValue ?? Control.Value;
            // Cleared so that the next selection sequence captures its own starting value.
            OldValue = null;

            // A pick equal to the old value records nothing.
            if (old != e.Value)
            {
                Actions.Do(new Core.Actions.Correction([TargetClip], new ModifyEffect(Effect, Control, old, e.Value)));
            }
        }
    }

    private void OnColorSelected(object? sender, Color4? e)
    {
        if (Control != null)
        {
            // Only the first selection of a sequence stores the value to undo to.
            if (OldValue == null)
            {
                OldValue = Control.Value;
            }

            // A null selection leaves the control unchanged, but OldValue stays set until the next
            // pick.
            if (e != null)
            {
                Control.Value = e.Value;
                ColorSelected?.Invoke(this, e.Value);
            }
        }
    }
}
