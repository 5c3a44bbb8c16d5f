/*
 * A control with a fixed id and label that holds no value: GetValue returns null and SetValue
 * always returns false.
 */
namespace Octopus.Colori.Correction.Effects.Controls;

public class Lut : IControl
{
    public string Id => "lut";
    public string Label => "LUT";

    public object GetValue()
    {
        return null!;
    }

    public bool SetValue(object value)
    {
        return false;
    }

    public IControl Clone()
    {
        return (Lut)MemberwiseClone();
    }
}
