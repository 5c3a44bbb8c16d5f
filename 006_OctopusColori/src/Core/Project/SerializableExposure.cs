/*
 * Carries an Exposure effect's six tone values into project JSON. The Exposure constructor copies
 * them on save, and the serializer fills them through the parameterless constructor on load.
 */
using System.Text.Json.Serialization;

using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;

namespace Octopus.Colori.Core.Project;

/// <summary>
/// [Situtation] IExposure was introduced.
/// [Change] SerializableExposure was introduced.
/// </summary>
public class SerializableExposure : SerializableEffect
{
    /// <summary>
    /// Each value equal to 0 is left out when writing and reads back as 0, so zero settings add
    /// nothing to the file.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public float Ev { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public float Contrast { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public float Whites { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public float Highlights { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public float Shadows { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public float Blacks { get; init; }

    public SerializableExposure() { }
    /// <summary>
    /// Values are copied one by one, so a value added to Exposure needs its own property and
    /// assignment here to be saved.
    /// </summary>
    public SerializableExposure(Exposure exposure) : base(exposure)
    {
        Ev = exposure.Ev;
        Contrast = exposure.Contrast;
        Whites = exposure.Whites;
        Highlights = exposure.Highlights;
        Shadows = exposure.Shadows;
        Blacks = exposure.Blacks;
    }
}
