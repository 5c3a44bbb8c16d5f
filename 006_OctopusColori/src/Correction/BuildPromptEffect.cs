/*
 * Undoable state change that swaps a prompt effect's build result. Construction snapshots the
 * effect's current state as the previous artifact. Apply pushes the new artifact into the effect.
 * Reverse swaps the two artifacts through the private constructor, so undo and redo alternate
 * between them.
 */
using Octopus.Colori.Core;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.Correction.Effects;

namespace Octopus.Colori.Correction;

public class BuildPromptEffect : IStateChange
{
    public virtual string Description => "Build Prompt Effect";
    public PromptEffect Effect { get; }
    private BuildArtifact PreviousState { get; }
    private BuildArtifact NewState { get; }

    public BuildPromptEffect(PromptEffect effect, Result<BuildArtifact> buildArtifact)
    {
        var newState = buildArtifact.Value;
        // When the build result reports an error and its artifact has no name, the effect's name
        // is used so that Update does not blank it.
        if (buildArtifact.Error.IsError() && string.IsNullOrEmpty(newState.Name))
        {
            newState.Name = effect.Name;
        }

        Effect = effect;
        NewState = newState;
        PreviousState = BuildArtifact.CopyFromEffect(effect);
    }

    private BuildPromptEffect(PromptEffect effect, BuildArtifact previousState, BuildArtifact newState)
    {
        Effect = effect;
        NewState = newState;
        PreviousState = previousState;
    }

    public void Apply(IState state)
    {
        Effect.Update(NewState);
    }

    public IStateChange Reverse(in IState state)
    {
        return new BuildPromptEffect(Effect, NewState, PreviousState);
    }
}
