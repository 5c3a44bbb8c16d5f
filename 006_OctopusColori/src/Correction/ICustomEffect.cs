using Octopus.Colori.Correction.Effects;
using System;
using System.Text.Json;
using Octopus.Colori.Core;
using Octopus.Colori.GPU.Compute;
using OpenTK.Mathematics;

namespace Octopus.Colori.Correction;

// An interface representing an effect that has a prompt source.
// This is typically an AI response, expressing a script or a shader
// program, that can be translated into a GPU shader for execution.
//
public interface ICustomEffect : IEffect {
    // The loaded program.
    //
    Guid? Program { get; }

    // The loaded source code, if the configuration compiler
    // has returned us (or supplied) a source code prompt.
    //
    EffectSource? Source { get; }

    // Whether the program will apply for the conditions set in
    // the correction (most shaders are valid for all configurations).
    //
    bool Valid { get; }

    // Whether the effect is considered applicable for publishing.
    //
    bool Blacklist { get; }

    // Fires when the controls of the effect have been updated.
    //
    event EventHandler ControlsUpdated;

    // Apply the GPU shader effect, as the next stage in the correction
    // pipeline.
    //
    bool Apply(IEffectCache effectCache, IImage2D input, IImage2D output, IQueue queue,
        in Vector2i dimensions, in EffectTime? time = null);

    // Update the effect from the given build artifact.
    //
    void Update(BuildArtifact buildArtifact);
}
