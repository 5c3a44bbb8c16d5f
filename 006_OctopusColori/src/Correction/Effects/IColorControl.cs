/*
 * A control whose current and default values are OpenTK Color4 colors.
 */
using OpenTK.Mathematics;

namespace Octopus.Colori.Correction.Effects;

public interface IColorControl : IControl {
    Color4 Value { get; set; }
    Color4 DefaultValue { get; }
}
