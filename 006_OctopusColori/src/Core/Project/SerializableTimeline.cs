/*
 * Saves a timeline with its correction state and rebuilds it, resolving effects through the
 * license's effect cache.
 */
namespace Octopus.Colori.Core.Project;

/// <summary>
/// [Situation:] Serializable version of ITimeline / Timeline.
/// </summary>
public class SerializableTimeline : SerializableItem
{
    public SerializableCorrectionState CorrectionState { get; init; }

    public SerializableTimeline() { }
    public SerializableTimeline(string path, Timeline timeline) : base(path, timeline)
    {
        CorrectionState = new SerializableCorrectionState(timeline.CorrectionState);
    }

    /// <summary>
    /// The license's correction effect cache is passed so that saved effects can be found again.
    /// </summary>
    public override IItem Instance(ILicense license) => new Timeline(license.Correction.EffectCache, this);
}
