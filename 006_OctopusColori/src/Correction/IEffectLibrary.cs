using Octopus.Colori.Core;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Correction.Effects.Library;
using System.Collections.Generic;

namespace Octopus.Colori.Correction;

/// <summary>
/// Read-only set of built-in effects, as opposed to the user's favourites.
/// </summary>
public interface IEffectLibrary {
    // The actual effects in the library, bundled with the application and 'fixed'.
    //
    IReadOnlyList<IEntry> Entries { get; }
}
