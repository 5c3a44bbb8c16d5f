/*
 * Undoable change that adds and removes custom effects and copies Exposure and Temperature values
 * into the state's built-in effects. Merge holds clones taken at construction, so later edits to
 * the passed effects do not change what Apply writes. Reverse swaps the add and remove sets,
 * snapshots the current built-in effects, and records the current effect order so it can be
 * restored after the swap.
 */
using Octopus.Colori.Core;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.Correction.Effects;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Colori.Correction;

public class MergeEffects(
    IReadOnlySet<ICustomEffect> add,
    IReadOnlySet<ICustomEffect> remove,
    IReadOnlySet<InternalEffect> merge,
    string verb = "Merge"
) : IStateChange
{
    public string Description
    {
        get
        {
            if (Count <= 1) return $"{Verb} Effect";
            return $"{Verb} {Count} Effects";
        }
    }
    
    public IReadOnlySet<InternalEffect> Merge { get; } = merge.Select(e => (InternalEffect)e.Clone()).ToHashSet();
    public IReadOnlySet<ICustomEffect> Add { get; } = add;
    public IReadOnlySet<ICustomEffect> Remove { get; } = remove;
    private string Verb { get; } = verb;

    /// <summary>
    /// Effect order to restore after applying, recorded when this change is built as a reverse.
    /// </summary>
    private IReadOnlyList<ICustomEffect> Order { get; init; }
    
    /// <summary>
    /// Removed effects are not counted in the description.
    /// </summary>
    private int Count => Add.Count + Merge.Count;

    public void Apply(IState state)
    {
        foreach (var effect in Add)
        {
            state.Effects.Add(effect);
        }
        
        foreach (var effect in Remove)
        {
            state.Effects.Remove(effect);
        }

        if (Order != null)
        {
            var current = state.Effects.ToList();
            // Recorded effects keep the recorded order, and effects not in it follow in their
            // current order. Example: Order A,B,C with current C,A,D gives A,C,D.
            var ordered = Order.Where(current.Contains).Concat(current.Where(e => !Order.Contains(e))).ToList();
            if (!ordered.SequenceEqual(current))
            {
                // Reorders by removing and re-adding every effect, and only when the order
                // actually differs.
                foreach (var effect in current) state.Effects.Remove(effect);
                foreach (var effect in ordered) state.Effects.Add(effect);
            }
        }
        
        foreach (var effect in Merge)
        {
            // Only Exposure and Temperature are handled; any other internal effect in Merge is
            // ignored.
            switch (effect)
            {
                case Exposure c:
                {
                    state.Exposure.CopyValuesFrom(c);
                    break;
                }
                
                case Temperature c:
                {
                    state.Temperature.CopyValuesFrom(c);
                    break;
                }
            }
        }
    }

    public IStateChange Reverse(in IState state)
    {
        // The constructor clones these instances, so the reverse keeps the values the state holds
        // when Reverse is called.
        var merge = new HashSet<InternalEffect>
        {
            state.Exposure,
            state.Temperature
        };

        return new MergeEffects(Remove, Add, merge, Verb) { Order = state.Effects.ToList() };
    }
}
