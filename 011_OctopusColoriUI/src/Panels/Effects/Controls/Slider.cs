/*
 * Binds a range control of an effect to a labelled slider. The range, value, default and end
 * colours are copied from the control. A change outside a drag records one ModifyEffect at once.
 * During a drag, each move is written straight into the control and raises Dragging for a live
 * preview. One action is then recorded on release, from the value before the drag. Outside state
 * changes set the slider with its handlers detached, so they record nothing.
 */
using System;
using Avalonia.Layout;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using CorrectionControls = Octopus.Colori.Correction.Effects.Controls;
using OpenTK.Mathematics;
using System.Numerics;
using Octopus.Colori.UI.Commands;

namespace Octopus.Colori.UI.Panels.Effects.Controls;

public class Slider : UI.SliderWithLabel
{
    IImageClip TargetClip { get; }
    IActions Actions { get; }
    IEffect Effect { get; }

    /// <summary>
    /// The control's value before the current drag; null when no drag is in progress.
    /// </summary>
    double? PreDragValue { get; set; }
    Octopus.Colori.Correction.Effects.IRangeControl Control { get; }

    public string Id { get; }
    public double Value => Slider.Value;

    /// <summary>
    /// Raised for each value during a drag, before any action is recorded.
    /// </summary>
    public event EventHandler<float>? Dragging;

    public Slider(IEffect effect, CorrectionControls.Slider slider, IImageClip targetClip, IActions actions, Orientation orientation) : base(orientation, UI.SliderStyle.Handle, slider.Label)
    {
        Effect = effect;
        TargetClip = targetClip;
        Actions = actions;
        Control = slider;

        TargetClip.CorrectionState.StateChanged += OnTargetCorrectionChange;

        Id = slider.Id;
        Slider.Minimum = slider.Min;
        Slider.Maximum = slider.Max;
        // The value is set before the handlers are subscribed, so it records no action.
        Slider.Value = slider.Value;
        Slider.DefaultValue = slider.DefaultValue;
        // A NaN width with stretch alignment lets the slider fill the available width.
        Slider.Width = double.NaN;
        Slider.HorizontalAlignment = HorizontalAlignment.Stretch;
        SubscribeToValueChanged();

        // Small ranges get one tick per whole step. Min 0 and max 5 gives 6 ticks. A span of 15.9
        // truncates to 15 and gives 16 ticks.
        if (slider.Max - slider.Min < 16)
        {
            Slider.Ticks = (uint)(slider.Max - slider.Min) + 1;
        }

        if (slider.MinValueColor != null)
        {
            Slider.MinimumValueColor = (Color4)slider.MinValueColor;
        }

        if (slider.CenterValueColor != null)
        {
            Slider.CenterValueColor = slider.CenterValueColor;
        }

        if (slider.MaxValueColor != null)
        {
            Slider.MaximumValueColor = (Color4)slider.MaxValueColor;
        }

        IsEnabled = !Effect.Bypass;
    }

    private void OnTargetCorrectionChange(object? sender, IStateChange change)
    {
        switch (change)
        {
            case ModifyEffect modifyEffect:
                if (modifyEffect.Effect == Effect && modifyEffect.AffectedControls.Contains(Control))
                {
                    // Handlers are detached so that this programmatic value cannot be recorded as
                    // a new action.
                    UnsubscribeFromValueChanged();
                    Slider.Value = (float)modifyEffect.Values[Control];
                    SubscribeToValueChanged();
                }
                break;

            case ModifyEffects modifyEffects:
                var modifyChange = modifyEffects.Changes.FirstOrDefault(c => c.Effect == Effect && c.AffectedControls.Contains(Control));
                if (modifyChange != null)
                {
                    UnsubscribeFromValueChanged();
                    Slider.Value = (float)modifyChange.Values[Control];
                    SubscribeToValueChanged();
                }
                break;

            case MergeEffects mergeEffects:
                if (mergeEffects.Merge.Any(i => i.GetType() == Effect.GetType()))
                {
                    UnsubscribeFromValueChanged();
                    // For merges the slider reads the control itself rather than a value from the
                    // change.
                    Slider.Value = Control.Value;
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
        Slider.ValueChanged -= OnValueChanged;
        Slider.DragEnded -= OnDragEnded;
    }

    private void SubscribeToValueChanged()
    {
        Slider.ValueChanged += OnValueChanged;
        Slider.DragEnded += OnDragEnded;
    }

    private void OnValueChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // While dragging, values only preview; the action waits for DragEnded.
        if (Slider.DragActive)
        {
            OnDragValueChanged(sender, e.NewValue, Control);
            return;
        }

        // Outside a drag, such as a click or a key press, the old value is normally the control's
        // own, since PreDragValue is null.
        var oldValue = PreDragValue ?? Control.Value;
        PreDragValue = null;
        Actions.Do(new Core.Actions.Correction([TargetClip], new ModifyEffect(Effect, Control, (float)oldValue, (float)e.NewValue)));
    }

    void OnDragEnded(object? sender, double sliderValue)
    {
        // Example: the control is 0.2 and a drag moves it to 0.8. PreDragValue holds 0.2, and this
        // records 0.2 → 0.8.
        var oldValue = PreDragValue ?? Control.Value;
        PreDragValue = null;
        Actions.Do(new Core.Actions.Correction([TargetClip], new ModifyEffect(Effect, Control, (float)oldValue, (float)sliderValue)));
    }

    private void OnDragValueChanged(object? sender, double value, Octopus.Colori.Correction.Effects.IRangeControl slider)
    {
        if (PreDragValue == null)
        {
            // Only the first move of a drag stores the value to undo to.
            PreDragValue = slider.Value;
        }
        // Writing into the control directly gives a live preview without an action per move.
        slider.Value = (float)value;
        Dragging?.Invoke(this, (float)value);
    }
}
