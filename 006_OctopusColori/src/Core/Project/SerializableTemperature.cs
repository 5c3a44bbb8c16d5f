/*
 * Carries a Temperature effect's saturation and its temperature and tint offsets into project
 * JSON.
 */
using System.Text.Json.Serialization;

using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;

namespace Octopus.Colori.Core.Project;

/// <summary>
/// [Situtation:] ITemperature was introduced.
/// [Change:] SerializableTemperature was introduced.
/// </summary>
public class SerializableTemperature : SerializableEffect
{
    /// <summary>
    /// Unlike the offsets, Saturation is always written. The parameterless constructor presets it
    /// to 100, so a file missing the property loads as 100 rather than 0.
    /// </summary>
    public float Saturation { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public float TemperatureOffset { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public float TintOffset { get; init; }

    public SerializableTemperature() { Saturation = 100f; }
    public SerializableTemperature(Temperature temperature) : base(temperature)
    {
        Saturation = temperature.Saturation;
        TemperatureOffset = temperature.TemperatureOffset;
        TintOffset = temperature.TintOffset;
    }
}
