/*
 * Carries an effect build's prompt, generated source, compiled program id, name and controls, made
 * from a bare prompt or copied from an existing effect.
 */
namespace Octopus.Colori.Correction.Effects;

public struct BuildArtifact {
	public EffectSource? Source { get; set; } = null;
	public Guid? Program { get; set; } = null;
	public required string Prompt { get; init; } = null!;
	public string Name { get; set; } = string.Empty;
	public bool PresetRemix { get; set; } = true;
	public IReadOnlyList<IControl> Controls { get; set; } = Array.Empty<IControl>();

	public BuildArtifact() {}

	public static BuildArtifact FromPrompt(string prompt) => new() { Prompt = prompt };

	/// <summary>
	/// PresetRemix comes out true only for a PresetPromptEffect with Remixed set, replacing the
	/// default of true.
	/// </summary>
	public static BuildArtifact CopyFromEffect(PromptEffect fromEffect) {
		return new BuildArtifact {
			Source = fromEffect.Source,
			Program = fromEffect.Program,
			Prompt = fromEffect.Prompt,
			Name = fromEffect.Name,
			PresetRemix = fromEffect is PresetPromptEffect {Remixed: true},
			Controls = fromEffect.Controls
		};
	}
}
