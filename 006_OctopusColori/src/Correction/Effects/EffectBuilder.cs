/*
 * Turns a text prompt into a compiled effect, with up to three tries. Each try asks the effect
 * cache for source code, compiles that into a program, and checks that the kernel's argument count
 * matches the controls declared in the source's metadata. A failed try deletes the cached entries
 * and passes the reason into the next source request. When the prompt is judged an edit of a
 * previous prompt, the first request also carries the previous code, metadata and prompt.
 */
using OpenTK.Mathematics;
using System.Text.RegularExpressions;
using Octopus.Colori.Correction.Effects.Controls;
using Octopus.Colori.Core;

namespace Octopus.Colori.Correction.Effects;

public static class EffectBuilder {
  /// <summary>
  /// Judges whether a new prompt edits an old one. It first checks shared distinct words, then the
  /// longest in-order run of common words as a share of the old prompt's length. Old 'make it warm
  /// and bright' against new 'make it a lot more warm and also very bright please' shares 5 of 11
  /// distinct words, which is under half. All 5 old words still appear in order, so 5/5 ≥ 0.8 and
  /// it counts as a remix.
  /// </summary>
  private static bool PromptIsRemix(string oldPrompt, string newPrompt) {
    // tokenize
    string[] a = Regex.Matches(oldPrompt.ToLower(), @"\w+").Select(m => m.Value).ToArray();
    string[] b = Regex.Matches(newPrompt.ToLower(), @"\w+").Select(m => m.Value).ToArray();

    // A prompt with no word characters never counts as a remix, which also keeps the ratios below
    // from dividing by zero.
    if (a.Length == 0 || b.Length == 0)
      return false;

    // Exit-early; if the sets of words are similar enough (at least half the union is shared), we're done
    if ((double)a.Intersect(b).Count() / a.Union(b).Count() >= 0.5) 
      return true;

    // Longest Common Subsequence Algorithm
    int[] previousRow = new int[b.Length + 1];
    // Two rolling rows are used, swapped after each outer step, so the finished row ends in
    // previousRow.
    int[] currentRow = new int[b.Length + 1];

    for (int i = 1; i <= a.Length; i++) {
      for (int j = 1; j <= b.Length; j++) {
        currentRow[j] = a[i - 1] == b[j - 1] ? previousRow[j - 1] + 1 : Math.Max(previousRow[j], currentRow[j - 1]);
      }

      (previousRow, currentRow) = (currentRow, previousRow);
    }

    int lcs = previousRow[b.Length];
    return (double)lcs / a.Length >= 0.8;
  }

  public static Task<Result<BuildArtifact>> FromPrompt(string prompt, IUser user, ILicense license, Action<Progress> onProgress, CancellationToken cancellationToken = default, bool marketingMode = false, KeyValuePair<string, EffectSource>? history = null) {
    return Task.Run(() => {
      BuildArtifact artifact = new() { Prompt = prompt };
      // Source generation fills 0–90% of overall progress and compilation fills 90–100%. A source
      // report of 0.5 becomes 0.45, and a compile report of 0.5 becomes 0.95.
      Action<Progress> progressSource = progress => onProgress?.Invoke(new Progress(progress.Information, progress.Percent is not null ? 0.9f * progress.Percent : null));
      Action<Progress> progressCompile = progress => onProgress?.Invoke(new Progress(progress.Information, progress.Percent is not null ? 0.9f + 0.1f * progress.Percent : null));
      IEffectCache effectCache = license.Correction.EffectCache;
      uint attemptCount = 3;
      string? feedback = null; // feedback based on previous failed attempt

      if (history is not null) {
        if (PromptIsRemix(history.Value.Key, prompt))
          feedback = $"This prompt is an edit of a previous prompt. Previous prompt's code:\n{history.Value.Value.Source}\nPrevious prompt's metadata:\n{history.Value.Value.Metadata}\nPrevious prompt:\n{history.Value.Key}";
      }

      // attempt counts down to 2, 1, 0 inside the body, so the cache sees tries (1,3), (2,3),
      // (3,3). Feedback is written only while a try remains, and it replaces the remix context
      // after the first try.
      for (uint attempt = attemptCount; attempt > 0;) {
        attempt--;
        Result<EffectSource?> sourceResult = effectCache.SourceForPrompt(user, license, prompt, feedback, progressSource, Tuple.Create(attemptCount - attempt, attemptCount), cancellationToken, marketingMode).GetAwaiter().GetResult();
        artifact.Source = sourceResult.Value;
        // A missing source means generation itself failed, and that error is returned at once
        // without retrying.
        if (artifact.Source is null)
          return new Result<BuildArtifact>(artifact, sourceResult.Error);

        EffectSourceMetadata metadata = artifact.Source.Value.ParseMetadata();
        artifact.Name = !string.IsNullOrEmpty(metadata.Title) ? metadata.Title : "Effect";
        Result<Guid?> programResult = effectCache.ProgramForSource(artifact.Source.Value, progressCompile);
        artifact.Program = programResult.Value;

        if (artifact.Program is not null) {
          GPU.Compute.IProgram program = effectCache.Program(artifact.Program.Value);
          uint argCount = program.ArgumentCount(program.Functions[0]);

          // The kernel's first function must take five fixed arguments plus one per metadata
          // control, so two controls need seven arguments.
          if (argCount == 5 + metadata.Controls.Count) {
            artifact.Controls = metadata.Controls;
            return new Result<BuildArtifact>(artifact, Error.None);
          } else {
            if (attempt > 0)
              feedback = $"This is a subsequent attempt to generate code. The previous attempt's kernel argument count ({argCount}) did not match the expected count ({5 + metadata.Controls.Count})";

            effectCache.DeleteSourceForPrompt(prompt);
            effectCache.DeleteProgramForSource(artifact.Source.Value);
          }
        } else {
          if (attempt > 0) {
            // attempt is 2 before the second try and 1 before the third and final one.
            feedback = attempt == 1 ? "This is the final attempt to generate compilable code. " : "This is the second attempt to generate compilable code. ";
            feedback += "The previous attempt failed to compile. ";

            if (programResult.Information is not null) {
              if (programResult.Information.Length >= 1024) {
                feedback += "Previous attempt's build log (truncated to 1024 characters):\n" + programResult.Information[..1024];
              }	else {
                feedback += "Previous attempt's build log:\n" + programResult.Information;
              }
            }

            feedback += "\nPrevious attempt's code:\n" + artifact.Source.Value.Source;
          }

					effectCache.DeleteSourceForPrompt(prompt);
        }
      }

      artifact.Source = null;
      effectCache.DeleteSourceForPrompt(prompt);
			return new Result<BuildArtifact>(artifact, Error.ComputeProgramBuildFailed, "We were unable to build this effect.\nPlease go to 'Provide Feedback' in the help menu.");
		}, cancellationToken);
	}
}
