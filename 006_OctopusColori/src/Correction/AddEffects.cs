/*
 * Undoable state change that adds a set of custom effects to the state's effect collection and
 * reverses into a RemoveEffects for the same set. Its description counts the effects, so zero or
 * one reads "Add Effect" and three reads "Add 3 Effects".
 */
using System.Linq;
using System.Collections.Generic;
using Octopus.Colori.Core;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.Correction.Effects;
using System;

namespace Octopus.Colori.Correction;

public class AddEffects(IReadOnlySet<ICustomEffect> effects, string verb = "Add") : IStateChange
{
    public string Description
    {
        get
        {
            if (Effects.Count <= 1) return $"{Verb} Effect";
            return $"{Verb} {Effects.Count} Effects";
        }
    }
    
    public IReadOnlySet<ICustomEffect> Effects { get; private set; } = effects;
    private string Verb { get; } = verb;

    /// <summary>
    /// Wraps one effect in a one-element set.
    /// </summary>
    public AddEffects(ICustomEffect effect, string verb = "Add") : this(new HashSet<ICustomEffect> { effect }, verb) { }

    public void Apply(IState state)
    {
        foreach (var effect in Effects)
        {
            state.Effects.Add(effect);
        }
    }

    public IStateChange Reverse(in IState state)
    {
        return new RemoveEffects(Effects, "Remove");
    }
}
