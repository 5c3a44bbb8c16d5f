/*
 * An exposure effect that exposes its slider values as properties and can be rebuilt from a
 * serialized form. The parameterless constructor installs the control list. Each property reads
 * its slider by id through the base class and gives 0 when RangeControlValue yields null. The
 * serializable constructor runs that constructor first, then copies each stored value into the
 * matching range control, skipping any id that is not found as an IRangeControl.
 */
using OpenTK.Mathematics;

using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction.Effects.Controls;

namespace Octopus.Colori.Correction.Effects;

public class Exposure : InternalEffect
{
    public static float ContrastSensitivity
    {
        get => 0.002f;
    }

    public static float BlacksSensitivity
    {
        get => 0.00015f;
    }

    public static float WhitesSensitivity
    {
        get => 0.00625f;
    }

    public static float ShadowsSensitivity
    {
        get => 0.008f;
    }

    public static float HighlightsSensitivity
    {
        get => 0.00625f;
    }

    public float Ev
    {
        get => RangeControlValue("exposure") ?? 0f;
    }

    public float Contrast
    {
        get => RangeControlValue("contrast") ?? 0f;
    }

    public float Whites
    {
        get => RangeControlValue("whites") ?? 0f;
    }

    public float Highlights
    {
        get => RangeControlValue("highlights") ?? 0f;
    }

    public float Shadows
    {
        get => RangeControlValue("shadows") ?? 0f;
    }

    public float Blacks
    {
        get => RangeControlValue("blacks") ?? 0f;
    }

    public Exposure() : base("Exposure")
    {
        // These ids must match the ones the properties and the serializable constructor use; a
        // mismatch makes a property read 0 and drops the stored value.
        Controls = [
            new Gamma(),
            new Slider("exposure", "Exposure", -4, 4, 0),
            new Slider("contrast", "Contrast", -100, 100, 0),
            new Controls.Lut(),
            new Slider("whites", "Whites", -100, 100, 0),
            new Slider("highlights", "Highlights", -100, 100, 0),
            new Slider("shadows", "Shadows", -100, 100, 0),
            new Slider("blacks", "Blacks", -100, 100, 0),
        ];
    }

    /// <summary>
    /// Chaining to this() creates the controls before ControlById looks them up; the Gamma and Lut
    /// controls are not restored here.
    /// </summary>
    public Exposure(SerializableExposure serializable) : this()
    {
        if (ControlById("exposure") is IRangeControl exposure)
        {
            exposure.Value = serializable.Ev;
        }
        if (ControlById("contrast") is IRangeControl contrast)
        {
            contrast.Value = serializable.Contrast;
        }
        if (ControlById("whites") is IRangeControl whites)
        {
            whites.Value = serializable.Whites;
        }
        if (ControlById("highlights") is IRangeControl highlights)
        {
            highlights.Value = serializable.Highlights;
        }
        if (ControlById("shadows") is IRangeControl shadows)
        {
            shadows.Value = serializable.Shadows;
        }
        if (ControlById("blacks") is IRangeControl blacks)
        {
            blacks.Value = serializable.Blacks;
        }
    }
}
