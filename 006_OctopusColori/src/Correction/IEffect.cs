using Octopus.Colori.Correction.Effects;
using System;
using System.Collections.Generic;

namespace Octopus.Colori.Correction;

/// <summary>
/// A stage in the correction pipeline whose behaviour is set by its controls.
/// </summary>
public interface IEffect {
    // The name/label of the effect.
    //
    string Name { get; }

    // The source symbol/icon for the effect.
    //
    string Icon { get; }

    // Whether the effect is currently being applied. Useful for A/B testing.
    // Note that the effect may still be dropped if it's not valid for the
    // current correction conditions.
    //
    bool Bypass { get; set; }

    // Whether all controls are set to defaults, i.e. the effect
    // has no effect.
    //
    bool IsDefaults { get; }

    // The controls for configuring this effect.
    //
    IReadOnlyList<IControl> Controls { get; }

    // Find the control with the given id.
    //
    IControl ControlById(String id);

    // Clone the effect.
    //
    IEffect Clone();
}
