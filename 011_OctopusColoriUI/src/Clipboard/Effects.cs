/*
 * Clipboard entry for a set of effects stored as Clone() results; the description counts several
 * effects, or quotes a single one's name, adding "values" when it is an InternalEffect.
 */
using Octopus.Colori.Core;
using Octopus.Colori.Correction;

namespace Octopus.Colori.UI.Clipboard;

internal class Effects : IClipboard
{
    public string Description
    {
        get
        {
            if (this.Data.Count > 1) return $"{this.Data.Count} effects";

            if (this.Data.First() is InternalEffect effect) return $"'{effect.Name}' values";
            
            return $"'{this.Data.First().Name}'";
        }
    }

    public IReadOnlySet<IEffect> Data { get; }

    public Effects(IReadOnlySet<IEffect> data)
    {
        this.Data = data.Select(c => c.Clone()).ToHashSet();
    }
}
