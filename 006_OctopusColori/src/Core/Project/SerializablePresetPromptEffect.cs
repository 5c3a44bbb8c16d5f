/*
 * Saves a preset prompt effect together with its Remixed flag, and rebuilds the effect from the
 * effect cache when a project is loaded.
 */
using Octopus.Colori.Correction;

using System.Text.Json.Serialization;

namespace Octopus.Colori.Core.Project;

/// <summary>
/// [Situation:] Serializable version of IPresetPromptEffect / PresetPromptEffect.
/// </summary>
public class SerializablePresetPromptEffect : SerializablePromptEffect
{
    /// <summary>
    /// Omitted from JSON when false, which is also the value it reads back as.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool Remixed { get; init; }

    public SerializablePresetPromptEffect() { }
    public SerializablePresetPromptEffect(PresetPromptEffect presetPromptEffect) : base(presetPromptEffect)
    {
        Remixed = presetPromptEffect.Remixed;
    }

    public override ICustomEffect? Instance(IEffectCache effectCache)
    {
        // Returns null when there is no source or the cache has no match, so the caller gets no
        // effect at all.
        if (Source == null) return null;

        var cached = effectCache.Find(Source);
        if (cached == null) return null;

        var (path, source) = cached.Value;
        var metadata = source.ParseMetadata();

        var instance = new PresetPromptEffect(metadata.Title ?? "Unnamed Effect", path, source, metadata.Controls, Remixed)
        {
            Bypass = Bypass,
        };
        DeserialiseControlValues(instance);
        return instance;
    }
}
