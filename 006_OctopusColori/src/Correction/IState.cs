using System;
using System.Collections.Generic;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Playback;

namespace Octopus.Colori.Correction;

/// <summary>
/// Full colour-correction settings for a clip, changed through undoable IStateChange commands.
/// </summary>
public interface IState {
    // Whether the state has effects applied or not.
    //
    bool Enabled { get; set; }

    // If present, will override auto-detected gamma space.
    //
    GammaSpace? ExplicitGammaSpace { get; set; }

    // Colorspace conversion lookup table.
    //
    Lut Lut { get; set; }

    // The URL of the custom LUT, if custom is selected.
    //
    System.Uri? CustomLutPath { get; set; }

    // The set of built-in convenience correction effects, for frequently adjusting
    // exposure and color temperature.
    //
    Exposure Exposure { get; }
    /// <summary>
    /// Built-in effects, always present and separate from the custom effect list.
    /// </summary>
    Temperature Temperature { get; }

    // The effects applied to the correction state.
    //
    IReadOnlyList<ICustomEffect> ActiveEffects { get; }
    /// <summary>
    /// Editable list of all custom effects; ActiveEffects is the read-only view of those that
    /// apply.
    /// </summary>
    IList<ICustomEffect> Effects { get; }

    // True when any of the effects are active.
    //
    bool HasActiveEffects { get; }

    // True when the state contains non-default values.
    //
    bool HasChanges { get; }

    // Description (CR list) from last LUT generation
    //
    string Description { get; }

    /// <summary>
    /// Raised for each applied change, carrying it for undo history.
    /// </summary>
    event EventHandler<IStateChange> StateChanged;
    /// <summary>
    /// Raised for changes that are not recorded as undoable, such as A/B toggles.
    /// </summary>
    event EventHandler? TemporaryStateChanged;

    // Apply a mutation to the correction state.
    //
    void ApplyChange(IStateChange change);

    // An effect or some other property is now temporarily changed (e.g. for A/B testing).
    //
    void OnTemporaryChange();

    // Clone this state for either A/B testing or display rendering (playback/publish).
    //
    IState Clone();

    // Revert to the default correction state.
    //
    void Reset();

    // Paste the given state over the existing state.
    //
    void Paste(IState from);
}
