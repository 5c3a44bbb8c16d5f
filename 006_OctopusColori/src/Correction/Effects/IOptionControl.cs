/*
 * A control whose current and default values share one generic type T.
 */
namespace Octopus.Colori.Correction.Effects;

public interface IOptionControl<T> : IControl {
    T Value { get; set; }
    T DefaultValue { get; }

}
