/*
 * A color control holding a current Color4 and a fixed default that falls back to the initial
 * color when none is given. SetValue changes the value only when given a boxed Color4, and reports
 * whether it did.
 */
using OpenTK.Mathematics;

namespace Octopus.Colori.Correction.Effects.Controls;

public class ColorPicker(string id, string label, Color4 initialValue, Color4? defaultValue = null) : IColorControl
{
    public string Id { get; } = id;
    public string Label { get; } = label;
    public Color4 Value { get; set; } = initialValue;
    public Color4 DefaultValue { get; } = defaultValue ?? initialValue;

    public object GetValue()
    {
        return Value;
    }

    public bool SetValue(object value)
    {
        if (value is Color4 color)
        {
            Value = color;
            return true;
        }
        return false;
    }

    public IControl Clone()
    {
        return (ColorPicker)MemberwiseClone();
    }
}
