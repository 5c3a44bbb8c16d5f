/*
 * A white-balance dropper for a Temperature effect that samples the uncorrected monitor image. A
 * picked colour is turned into temperature and tint offsets, and both are applied in one undoable
 * ModifyEffect. A null pick resets both to zero. The base is built without a control, so its own
 * value handlers stay unsubscribed; this class adds its own pick handler and reacts only to bypass
 * toggles.
 */
using System;
using Avalonia.Controls;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.UI.Windows;
using OpenTK.Mathematics;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Maths.Color;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Core.IO.Image;

namespace Octopus.Colori.UI.Panels.Effects.Controls;

public class WhiteBalance : ColorPicker
{
    public WhiteBalance(Octopus.Colori.Correction.Effects.Temperature effect, IImageClip targetClip, IActions actions)
        : base(effect, targetClip, actions, ColorPickerSource.MonitorUncorrected, "whiteBalance", "White Balance")
    {
        // The lambda passes the effect, clip and actions through to the handler.
        Picker.ColorPicked += (s, c) => OnColorPicked(c, effect, targetClip, actions);
    }

    /// <summary>
    /// Replaces the base mirroring: only toggles of this effect change the enabled state.
    /// </summary>
    protected override void OnTargetCorrectionChange(object? sender, IStateChange change)
    {
        if (change is ToggleEffects toggleChange && toggleChange.Effects.Contains(Effect))
        {
            IsEnabled = !Effect.Bypass;
        }
    }

    private void OnColorPicked(Color4? color, Octopus.Colori.Correction.Effects.Temperature effect, IImageClip targetClip, IActions actions)
    {
        // The old values are keyed by the controls found by id, so that one action holds and can
        // undo both offsets.
        var oldValues = new Dictionary<Octopus.Colori.Correction.Effects.IControl, object?>()
        {
            { effect.ControlById("temperature"), effect.TemperatureOffset },
            { effect.ControlById("tint"), effect.TintOffset }
        };
        var newValues = new Dictionary<Octopus.Colori.Correction.Effects.IControl, object?>();
        if (color != null)
        {
            var metadata = targetClip.Metadata as Metadata;
            // The explicit gamma on the correction state comes first, then the gamma of the clip's
            // metadata.
            var gammaSpace = targetClip.CorrectionState.ExplicitGammaSpace ?? metadata!.GammaSpace;
            {
                var c = new Vector3(color.Value.R, color.Value.G, color.Value.B);
                // Works in the chosen gamma space and in the colour space that goes with it.
                var offset = Octopus.Colori.Core.Maths.Color.Temperature.CalculateTemperatureTintOffset(ref c, gammaSpace, gammaSpace.ColorSpaceForGamma(), WhitePoint.D65, 5000, 150);
                // Each offset is divided by the effect's matching sensitivity constant before
                // being stored as the control's value.
                newValues[effect.ControlById("temperature")] = (float)offset.Item1 / Octopus.Colori.Correction.Effects.Temperature.TemperatureSensitivity;
                newValues[effect.ControlById("tint")] = (float)offset.Item2 / Octopus.Colori.Correction.Effects.Temperature.TintSensitivity;
            }
        }
        else
        {
            // A null pick sets both offsets to zero.
            newValues[effect.ControlById("temperature")] = 0.0f;
            newValues[effect.ControlById("tint")] = 0.0f;
        }
        // Both controls change in one action, so one undo restores both.
        actions.Do(new Core.Actions.Correction([targetClip], new ModifyEffect(effect, oldValues, newValues)));
    }
}
