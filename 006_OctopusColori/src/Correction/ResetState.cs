/*
 * Clears a state to its defaults, and undo pastes back a snapshot of the state passed to Reverse.
 */
using Octopus.Colori.Correction.Effects;

namespace Octopus.Colori.Correction;

public class ResetState : IStateChange {
	public string Description => "Clear Correction State";

	public void Apply(IState state) => state.Reset();
	public IStateChange Reverse(in IState state) => new PasteState(state);
	IStateChange IStateChange.Reverse(in IState state) => Reverse(in state);
}
