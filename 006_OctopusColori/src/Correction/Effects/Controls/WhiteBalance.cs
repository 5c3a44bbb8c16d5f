/*
 * A color control for white balance with a fixed id and label. DefaultValue is never assigned, so
 * it is default(Color4), and SetValue accepts only a Color4.
 */
using OpenTK.Mathematics;

namespace Octopus.Colori.Correction.Effects.Controls;

public class WhiteBalance : IColorControl
{
    public string Id => "whiteBalance";
    public string Label => "White Balance";
    public Color4 Value { get; set; }
    public Color4 DefaultValue { get; }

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
        return (WhiteBalance)MemberwiseClone();
    }
}
