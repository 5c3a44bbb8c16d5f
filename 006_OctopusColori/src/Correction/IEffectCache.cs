using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Colori.Core;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Correction;

/// <summary>
/// Caches prompt-to-source and source-to-program links so a prompt is not regenerated and a shader
/// is not rebuilt each time.
/// </summary>
public interface IEffectCache {
    /**
    Get a (potentially loaded) source for the given prompt.
     */
    Task<Result<EffectSource?>> SourceForPrompt(IUser user, ILicense license,
        string prompt, string? additionalPromptContext, System.Action<Progress> onProgress,
        Tuple<uint, uint> attempt, CancellationToken cancellationToken = default, bool marketingMode = false);

    /**
    Associate a source with a prompt.
    */
    void AddSource(string prompt, in EffectSource source);

    /**
    Delete the source for a given prompt and return true. Or return false if there was nothing to delete.
    */
    bool DeleteSourceForPrompt(string prompt);

    /**
    Get a potentially loaded program reference for given source.
     */
    Result<Guid?> ProgramForSource(in EffectSource source, System.Action<Progress> onProgress);


    /**
    Associate a loaded program with a source.
     */
    void AddProgram(in EffectSource source, Guid programGuid, IProgram program);

    /**
    Remove a loaded program associated with a source, or return false if there's no such program.
     */
    bool DeleteProgramForSource(in EffectSource source);

    /**
    Return the program that belongs to the given guid, or null.
     */
    IProgram? Program(Guid guid);

    /**
    Find the description and metadata for a source hash, or null.
    */
    KeyValuePair<string, EffectSource>? Find(string sha1);
}
