using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace Octopus.Colori.Correction.Effects;

// Interface for a single range (floating-point) control for an effect.
//
public interface IRangeControl : IControl {
    // The limits for the range.
    //
    float Min { get; }
    /// <summary>
    /// Min is expected not to exceed Max so that coercion has a valid range.
    /// </summary>
    float Max { get; }

    // Coerced to [Min, Max]
    //
    float Value { get; set; }
    /// <summary>
    /// Reset target, compared to decide whether an effect is at its defaults.
    /// </summary>
    float DefaultValue { get; }
}
