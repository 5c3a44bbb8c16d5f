/*
 * Copies a clip's correction state into init-only properties for a project file. The parameterless
 * constructor leaves every property at its default for a reader to fill.
 */
using Octopus.Colori.Correction;

namespace Octopus.Colori.Core.Project;

/// <summary>
/// A clip's correction as written to a project file; Effects holds the custom effects, each
/// serialised as its own kind.
/// </summary>
public class SerializableCorrectionState
{
    public Lut Lut { get; init; }
    public Uri? CustomLutPath { get; init; }
    public GammaSpace? ExplicitGammaSpace { get; init; }
    public SerializableExposure? Exposure { get; init; }
    public SerializableTemperature? Temperature { get; init; }
    public SerializableEffect[]? Effects { get; init; }

    public SerializableCorrectionState() { }

    public SerializableCorrectionState(IState state)
    {
        Lut = state.Lut;
        CustomLutPath = state.CustomLutPath;
        ExplicitGammaSpace = state.ExplicitGammaSpace;
        Exposure = new SerializableExposure(state.Exposure);
        Temperature = new SerializableTemperature(state.Temperature);
        // Switch arms are tested in order, so the first matching type wins, and any other effect
        // becomes a SerializableCustomEffect.
        Effects = state.Effects.Select<ICustomEffect, SerializableEffect>(effect => effect switch
        {
            PresetPromptEffect preset => new SerializablePresetPromptEffect(preset),
            PromptEffect prompt => new SerializablePromptEffect(prompt),
            _ => new SerializableCustomEffect(effect)
        }).ToArray();
    }
}
