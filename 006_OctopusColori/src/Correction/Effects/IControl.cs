namespace Octopus.Colori.Correction.Effects;

/// <summary>
/// Base for effect parameters, with untyped access so values can be stored and restored
/// generically.
/// </summary>
public interface IControl {
    // The identifier for the control (unique among the other controls in the
    // same effect).
    //
    string Id { get; }

    // The label for display.
    //
    string Label { get; }

    // Get the current value.
    //
    object GetValue();

    // Coerce/assign the value, return true for success.
    //
    bool SetValue(object? value);

    // Clone the control.
    //
    IControl Clone();
}
