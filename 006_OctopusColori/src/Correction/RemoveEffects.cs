/*
 * Removes a set of custom effects from a state's effect list as one undoable step, described with
 * a verb the caller chooses.
 */
namespace Octopus.Colori.Correction;

public class RemoveEffects : IStateChange {
	/// <summary>
	/// One effect reads 'Remove Effect', while three read 'Remove 3 Effects'.
	/// </summary>
	public string Description => Effects.Count <= 1 ? $"{Verb} Effect" : $"{Verb} {Effects.Count} Effects";
	public IReadOnlySet<ICustomEffect> Effects { get; private set; }
	private string Verb { get; set; }

	public RemoveEffects(IReadOnlySet<ICustomEffect> effects, string verb = "Remove") {
		this.Effects = effects;
		Verb = verb;
	}

	public RemoveEffects(ICustomEffect effect, string verb = "Remove") {
		this.Effects = new HashSet<ICustomEffect> { effect };
		Verb = verb;
	}

	public void Apply(IState state) {
		foreach (ICustomEffect effect in Effects)
			state.Effects.Remove(effect);
	}
	
	/// <summary>
	/// Undo is an AddEffects for the same set, using the verb 'Add'.
	/// </summary>
	public IStateChange Reverse(in IState state) => new AddEffects(Effects, "Add");
	IStateChange IStateChange.Reverse(in IState state) => Reverse(in state);
}
