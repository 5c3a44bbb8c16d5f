/*
 * Resets several effects as one undoable step, using one ResetEffect per effect.
 */
namespace Octopus.Colori.Correction;

public class ResetEffects : ModifyEffects {
	public override string Description => $"Reset {Changes.Count} Effects";

	public ResetEffects(IReadOnlySet<IEffect> effects) :
		base(effects.Select(e => (ModifyEffect)new ResetEffect(e)).ToHashSet()) { }
}
