/*
 * Replaces a state's contents with a snapshot cloned at construction, so later edits to the source
 * state don't alter what gets pasted.
 */
namespace Octopus.Colori.Correction;

public class PasteState : IStateChange {
	public string Description => "Paste Correction State";
	private IState State { get; }

	public PasteState(IState state) => State = state.Clone();
	public void Apply(IState state) => state.Paste(State);
	public IStateChange Reverse(in IState state) => new PasteState(state);
	IStateChange IStateChange.Reverse(in IState state) => Reverse(in state);
}
