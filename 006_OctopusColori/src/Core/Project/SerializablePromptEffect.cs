/*
 * Saves a prompt effect and rebuilds it from the effect cache on load.
 */
using Octopus.Colori.Correction;

namespace Octopus.Colori.Core.Project;

/// <summary>
/// [Situation:] Serializable version of IPromptEffect / PromptEffect.
/// </summary>
public class SerializablePromptEffect : SerializableCustomEffect
{
    public SerializablePromptEffect() { }
    public SerializablePromptEffect(PromptEffect promptEffect) : base(promptEffect) { }

    public override ICustomEffect? Instance(IEffectCache effectCache)
    {
        if (Source == null) return null;

        var cached = effectCache.Find(Source);
        if (cached == null) return null;

        var (path, source) = cached.Value;
        // The title and controls come from the cached source's metadata, and a missing title
        // becomes "Unnamed Effect". Saved control values are applied only after the instance
        // exists.
        var metadata = source.ParseMetadata();

        var instance = new PromptEffect(metadata.Title ?? "Unnamed Effect", path, source, metadata.Controls)
        {
            Bypass = Bypass,
        };
        DeserialiseControlValues(instance);
        return instance;
    }
}
