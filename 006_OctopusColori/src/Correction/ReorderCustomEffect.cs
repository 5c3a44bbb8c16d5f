/*
 * Moves one custom effect to a new index in the state's effect list, and undo moves it back to the
 * old index.
 */
namespace Octopus.Colori.Correction;

public class ReorderCustomEffect : IStateChange {
	public string Description => "Reorder Effect";
	public ICustomEffect Effect { get; private set; }
	public uint NewPosition { get; private set; }
	private uint OldPosition { get; set; }

	public ReorderCustomEffect(ICustomEffect effect, uint oldPosition, uint newPosition) {
		Effect = effect;
		OldPosition = oldPosition;
		NewPosition = newPosition;
	}

	public void Apply(IState state) {
		// NewPosition indexes the list after removal. Moving A from 0 to 2 in [A,B,C] first gives
		// [B,C], then [B,C,A].
		state.Effects.Remove(Effect);
		state.Effects.Insert((int)NewPosition, Effect);
	}

	public IStateChange Reverse(in IState state) => new ReorderCustomEffect(Effect, NewPosition, OldPosition);
	IStateChange IStateChange.Reverse(in IState state) => Reverse(in state);
}
