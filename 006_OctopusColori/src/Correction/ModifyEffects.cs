/*
 * Groups several ModifyEffect changes into one undoable step that applies each in the set's
 * enumeration order.
 */
namespace Octopus.Colori.Correction;

public class ModifyEffects : IStateChange {
	public virtual string Description => $"Modify {Changes.Count} Effects";
	public IReadOnlySet<ModifyEffect> Changes { get; }

	public ModifyEffects(IReadOnlySet<ModifyEffect> changes) => Changes = changes;

	public void Apply(IState state) {
		foreach (ModifyEffect change in Changes)
			change.Apply(state);
	}

	/// <summary>
	/// Reverses each member in turn, giving a group that swaps every before and after value.
	/// </summary>
	public IStateChange Reverse(in IState state) {
		HashSet<ModifyEffect> reversed = new();

		foreach (ModifyEffect change in Changes)
			reversed.Add((ModifyEffect)change.Reverse(in state));

		return new ModifyEffects(reversed);
	}

	IStateChange IStateChange.Reverse(in IState state) => Reverse(in state);
}
