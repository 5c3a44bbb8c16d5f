/*
 * Prompt effect created from a library preset that also tracks whether it has been remixed. After
 * a build update, the remix flag is taken from the artifact only when the effect ends up with both
 * a program and a source.
 */
using System.Collections.Generic;
using Octopus.Colori.Core;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Correction.Effects.Library;

namespace Octopus.Colori.Correction;

public sealed class PresetPromptEffect : PromptEffect
{
    public bool Remixed { get; private set; }
    
    public PresetPromptEffect(string name, string prompt, in EffectSource? source, IReadOnlyList<IControl> controls, bool remixed) : base(name, prompt, source, controls)
    {
        Remixed = remixed;
    }
    
    /// <summary>
    /// A library preset, not yet remixed.
    /// </summary>
    public PresetPromptEffect(in Preset preset, IEffectCache effectCache) : base(preset, effectCache)
    {
    }

    public override void Update(BuildArtifact buildArtifact)
    {
        base.Update(buildArtifact);

        if (!Valid)
        {
            return;
        }

        Remixed = buildArtifact.PresetRemix;
    }
}
