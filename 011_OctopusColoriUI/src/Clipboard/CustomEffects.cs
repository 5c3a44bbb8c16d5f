/*
 * Clipboard entry for a set of custom effects stored as Clone() results; its description gives the
 * count when there are several, otherwise the single effect's quoted name.
 */
using Octopus.Colori.Core;
using Octopus.Colori.Correction;

namespace Octopus.Colori.UI.Clipboard;

internal class CustomEffects : IClipboard
{
    public string Description
    {
        get
        {
            if (Data.Count > 1) return $"{Data.Count} effects";
            
            return $"'{Data.First().Name}'";
        }
    }

    public IReadOnlySet<ICustomEffect> Data { get; }

    public CustomEffects(IReadOnlySet<ICustomEffect> data)
    {
        this.Data = data.Select(c => (ICustomEffect)c.Clone()).ToHashSet();
    }
}
