/*
 * Flips the Bypass flag of each effect in a set. Since flipping twice restores the flag, the
 * reverse is a toggle of the same set.
 */
namespace Octopus.Colori.Correction;

public class ToggleEffects : IStateChange {
	/// <summary>
	/// Zero or one effect reads 'Toggle Effect', while two read 'Toggle 2 Effects'.
	/// </summary>
	public string Description => Effects.Count <= 1 ? "Toggle Effect" : $"Toggle {Effects.Count} Effects";
	public IReadOnlySet<IEffect> Effects { get; private set; }
	
	public ToggleEffects(IReadOnlySet<IEffect> effects) {
		this.Effects = effects;
	}
	
	public ToggleEffects(IEffect effect) {
		this.Effects = new HashSet<IEffect> { effect };
	}
	
	public void Apply(IState state) {
		foreach (IEffect effect in Effects)
			effect.Bypass = !effect.Bypass;
	}
	
	public IStateChange Reverse(in IState state) => new ToggleEffects(Effects);
	IStateChange IStateChange.Reverse(in IState state) => Reverse(in state);
}
