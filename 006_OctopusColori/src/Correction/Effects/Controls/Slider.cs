/*
 * A ranged float control with bounds, a current value, and a default that falls back to the
 * initial value. Optional colors for the minimum, centre and maximum ends can be set after
 * construction, as the Temperature effect does.
 */
using OpenTK.Mathematics;

namespace Octopus.Colori.Correction.Effects.Controls;

public class Slider(string id, string label, float min, float max, float initialValue, float? defaultValue = null) : IRangeControl
{
    public string Id { get; private set; } = id;
    public string Label { get; private set; } = label;
    public float Min { get; private set; } = min;
    public float Max { get; private set; } = max;
    public float Value { get; set; } = initialValue;
    public float DefaultValue { get; private set; } = defaultValue ?? initialValue;
    public uint? Ticks { get; private set; }
    public Color4? MinValueColor { get; set; }
    public Color4? CenterValueColor { get; set; }
    public Color4? MaxValueColor { get; set; }

    public object GetValue()
    {
        return Value;
    }

    /// <summary>
    /// Only a boxed float matches, so a boxed int or double is rejected. The value is stored as
    /// given, without reference to Min or Max.
    /// </summary>
    public bool SetValue(object value)
    {
        if (value is float number)
        {
            Value = number;
            return true;
        }
        return false;
    }

    public IControl Clone()
    {
        return (Slider)MemberwiseClone();
    }
}
