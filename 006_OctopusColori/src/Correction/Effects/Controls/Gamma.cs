/*
 * An option control for the input gamma space with a fixed id and label. Its default is always
 * GammaSpace.Unknown, and SetValue changes the value only for a GammaSpace.
 */
namespace Octopus.Colori.Correction.Effects.Controls;

public class Gamma : IOptionControl<GammaSpace>
{
    public GammaSpace Value { get; set; }
    public GammaSpace DefaultValue { get => GammaSpace.Unknown; }

    public string Id => "gamma";
    public string Label => "Input Gamma";

    public object GetValue()
    {
        return Value;
    }

    public bool SetValue(object value)
    {
        if (value is GammaSpace gammaSpace)
        {
            Value = gammaSpace;
            return true;
        }
        return false;
    }

    public IControl Clone()
    {
        return (Gamma)MemberwiseClone();
    }
}
