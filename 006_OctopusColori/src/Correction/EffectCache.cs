/*
 * Caches effect source code by prompt and compiled GPU programs by source, and asks the user's
 * generative language session for new source when a prompt isn't cached. SourceForPrompt returns a
 * cached source at once; on a miss it runs the request on a worker thread and reports progress in
 * two phases: a timer-driven estimate up to 0.5 while waiting for the first token, then line-count
 * progress up to just under 1 while text streams in. A complete response is split into its code
 * and metadata blocks and stored under the prompt. ProgramForSource compiles a source through the
 * compute context and registers the program under a new Guid, which Program later resolves.
 * DeleteProgramForSource removes both mappings and disposes the program.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Colori.Core;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.ML.Proxy.Language;
using Octopus.Colori.ML.Language;
using ComputeApi = Octopus.Colori.GPU.Compute.Api;

namespace Octopus.Colori.Correction
{
    public class EffectCache : IEffectCache
    {
        /// <summary>
        /// Keyed by the exact prompt string, so prompts that differ only in spacing or letter case
        /// are separate entries.
        /// </summary>
        private ConcurrentDictionary<string, EffectSource> SourceCache { get; set; }
        /// <summary>
        /// EffectSource is used as a dictionary key, so lookups depend on its Equals and
        /// GetHashCode.
        /// </summary>
        private ConcurrentDictionary<EffectSource, Guid> ProgramCache { get; set; }
        /// <summary>
        /// Holds the compiled programs by Guid; DeleteProgramForSource is the only place in this
        /// class that disposes one.
        /// </summary>
        private ConcurrentDictionary<Guid, IProgram> Programs { get; set; }
        private IContext ComputeContext { get; set; }

        /// <summary>
        /// Running estimate of how long the language service takes to send its first token. It
        /// starts at 9 seconds, is blended with each new measurement, and scales the waiting-phase
        /// progress; it is shared by all calls on this cache.
        /// </summary>
        private TimeSpan AverageTimeToFirstToken { get; set; }

        public EffectCache(IContext computeContext)
        {
            ComputeContext = computeContext;
            SourceCache = new ConcurrentDictionary<string, EffectSource>();
            ProgramCache = new ConcurrentDictionary<EffectSource, Guid>();
            Programs = new ConcurrentDictionary<Guid, IProgram>();
            AverageTimeToFirstToken = TimeSpan.FromSeconds(9);
        }

        /// <summary>
        /// Cache hits complete synchronously through Task.FromResult unless marketingMode asks for
        /// a simulated build, while misses do blocking network work inside Task.Run. The attempt
        /// tuple is read as (current attempt, total attempts) and is used only for progress
        /// messages.
        /// </summary>
        public Task<Result<EffectSource?>> SourceForPrompt(IUser? user, ILicense? license, string prompt, string? additionalPromptContext, Action<Progress>? onProgress, Tuple<uint, uint>? attempt, CancellationToken cancellationToken = default(CancellationToken), bool marketingMode = false)
        {
            onProgress?.Invoke(new Progress(0f));

            // On a cache hit the language service is not contacted and no sign-in is needed.
            if (SourceCache.TryGetValue(prompt, out EffectSource source))
            {
                if (marketingMode)
                {
                    onProgress?.Invoke(new Progress("Building...", 0f));

                    return Task.Run(() =>
                    {
                        // Simulated build: p rises in steps of 0.02 from 0, giving about 50
                        // callbacks 30 ms apart, roughly 1.5 seconds in all.
                        for (var p = 0f; p < 1f; p += 0.02f)
                        {
                            Thread.Sleep(30);
                            onProgress?.Invoke(new Progress(p));
                        }

                        return new Result<EffectSource?>(source, Error.None, null);
                    }, cancellationToken);
                }

                onProgress?.Invoke(new Progress("Fetching GPU code from cache...", 1f));
                return Task.FromResult(new Result<EffectSource?>(source, Error.None, null));
            }

            // A null user and a user without a session both end in NotSignedIn below.
            var languageSession = user?.GenerativeLanguageSession("gpt-5.3-codex");

            if (languageSession is null)
                return Task.FromResult(new Result<EffectSource?>(null, Error.NotSignedIn, null));

            return Task.Run(() =>
            {
                // Only the first attempt, or a call with no attempt information, announces
                // preparation, so retries don't repeat it.
                if (attempt is null || attempt.Item1 == 1)
                {
                    onProgress?.Invoke(new Progress("Preparing ML..."));
                }

                var request = languageSession.CreateRequest();
                request.Prompt = prompt;

                IList<string> context = new List<string>();

                if (additionalPromptContext is not null)
                {
                    context.Add(additionalPromptContext);
                }

                request.PromptContext = context.ToArray();
                float progress = 0;
                var firstTokenReceived = false;
                var firstTokenTimer = Stopwatch.StartNew();
                // The guessed output length drives the streaming phase; it always has a value here
                // even though the type is nullable.
                uint? estimatedLineCount = EstimateLineCount(prompt);

                // Waiting for the first token fills progress from 0 to 0.5, and streaming fills it
                // from 0.5 to just under 1.
                var initialProgress = 0.5f;

                static uint EstimateLineCount(string userPrompt)
                {
                    const uint baseline = 20;

                    var words = userPrompt.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
                    // Scales from 20 lines for an empty prompt to 60 lines at 30 or more words; 15
                    // words gives 20 + 40*15/30 = 40. The multiplication happens before the
                    // integer division, so 7 words gives 20 + 280/30 = 29.
                    return baseline + 40 * (uint)Math.Min(words, 30) / 30;
                }

                // Counts the lines in the text it receives. With an estimate of 40 lines and 20
                // lines received, progress is 0.5 + 0.5*0.5 = 0.75; the ratio is capped at 0.99,
                // so this phase never reports 1.
                void ReceiveMoreText(string text)
                {
                    // First token has been received!

                    if (!firstTokenReceived)
                    {
                        // Weights the new measurement and the previous estimate equally, so a 9 s
                        // estimate followed by a 5 s wait makes the next request wait against 7 s.
                        AverageTimeToFirstToken = (firstTokenTimer.Elapsed + AverageTimeToFirstToken) * 0.5;
                        onProgress?.Invoke(new Progress("Generating GPU code..."));

                        firstTokenReceived = true;
                    }
                    var lines = text.Split('\n');

                    if (estimatedLineCount is not null)
                    {
                        var newProgress = initialProgress + MathF.Min(0.99f, lines.Length / (float)estimatedLineCount) * (1 - initialProgress);
                        // Progress must be monotonic
                        if (newProgress > progress)
                        {
                            progress = newProgress;
                            onProgress?.Invoke(new Progress(progress));
                        }
                    }

                }

                // We can be waiting 10+ seconds for this thing to get to generating chars

                System.Timers.Timer? waitForTokenProgress = new(TimeSpan.FromMilliseconds(250))
                {
                    AutoReset = true
                };

                // Runs every 250 ms. It stops and disposes itself once the first token arrives,
                // the expected wait has passed or cancellation is requested, and it sets the
                // variable to null so any later tick returns early.
                waitForTokenProgress.Elapsed += (_, _) =>
                {
                    if (waitForTokenProgress is null)
                        return;

                    if (firstTokenReceived || firstTokenTimer.Elapsed >= AverageTimeToFirstToken || cancellationToken.IsCancellationRequested)
                    {
                        waitForTokenProgress.Stop();
                        waitForTokenProgress.Dispose();
                        waitForTokenProgress = null;
                        return;
                    }

                    // Grows linearly with elapsed time against the expected wait: 4.5 s into a 9 s
                    // estimate gives 0.25, and it is capped at 0.5.
                    var newProgress = MathF.Min(initialProgress, (float)firstTokenTimer.Elapsed.TotalMilliseconds / (float)AverageTimeToFirstToken.TotalMilliseconds * initialProgress);

                    // Progress must be monotonic
                    if (newProgress > progress)
                    {
                        progress = newProgress;
                        onProgress?.Invoke(new Progress(progress));
                    }
                };

                waitForTokenProgress.Start();

                var responseTask = request.Post(languageSession, ReceiveMoreText, cancellationToken);

                // Retries, meaning an attempt number above 1, show which attempt is running, for
                // example "Attempt 2 of 3".
                if ((attempt?.Item1 ?? 1) > 1)
                {
                    onProgress?.Invoke(new Progress($"Fixing GPU code (Attempt {attempt?.Item1} of {attempt?.Item2}). Waiting for ML..."));
                }
                else
                {
                    onProgress?.Invoke(new Progress("Waiting for ML..."));
                }

                // Blocks this worker thread until the response is available; the surrounding
                // Task.Run keeps the caller unblocked.
                var response = responseTask.GetAwaiter().GetResult();

                onProgress?.Invoke(new Progress(1));

                EffectSource? out_source = null;

                Error error = Error.None;

                // Only a complete response that has text is parsed; anything else goes to the
                // status-code handling below.
                if (response is not null && response.Text is not null && response.Complete)
                {
                    var responseText = response.Text;

                    // The response must contain both a ```code block and a ```metadata block. If
                    // either marker is missing, the result is BadMetadata and nothing is cached.
                    var code = ExtractString(responseText, "```code", "```");
                    var metadata = ExtractString(responseText, "```metadata", "```");

                    if (code is not null && metadata is not null)
                    {
                        // Generated sources are always tagged as OpenCL.
                        out_source = new EffectSource(ComputeApi.OpenCL, code, metadata);
                        SourceCache[prompt] = out_source.Value;
                    }
                    else
                    {
                        error = Error.BadMetadata;
                    }
                }
                else if (response is Response proxyResponse)
                {
                    // The HTTP status of an incomplete or textless proxy response is mapped to an
                    // error: 402 means no credits and 401 means not signed in, and any status not
                    // listed becomes UnknownServerError.
                    switch (proxyResponse.StatusCode)
                    {
                        case HttpStatusCode.PaymentRequired:
                            error = Error.NoAiCredits;
                            break;
                        case HttpStatusCode.Unauthorized:
                            error = Error.NotSignedIn;
                            break;
                        case HttpStatusCode.ServiceUnavailable:
                            error = Error.ServiceUnavailable;
                            break;
                        case HttpStatusCode.InternalServerError:
                            error = Error.InternalServerError;
                            break;
                        default:
                            error = Error.UnknownServerError;
                            break;
                    }
                }
                else
                {
                    // Reached when the response is null or is not a proxy Response.
                    error = Error.NoServerResponse;
                }

                // On any error the source is null, and the message field stays null on this path.
                return new Result<EffectSource?>(out_source, error, null);
            }, cancellationToken);
        }

        /// <summary>
        /// Overwrites any source already stored for the prompt, so later lookups return this one.
        /// </summary>
        public void AddSource(string prompt, in EffectSource source)
        {
            SourceCache[prompt] = source;
        }

        /// <summary>
        /// Removes only the source; a program compiled from it stays in ProgramCache until
        /// DeleteProgramForSource is called.
        /// </summary>
        public bool DeleteSourceForPrompt(string prompt)
        {
            return SourceCache.TryRemove(prompt, out _);
        }

        /// <summary>
        /// Compiles on the caller's thread and returns a Guid handle rather than the program;
        /// Program resolves the handle.
        /// </summary>
        public Result<Guid?> ProgramForSource(in EffectSource source, Action<Progress>? onProgress)
        {
            onProgress?.Invoke(new Progress(0f));

            if (ProgramCache.TryGetValue(source, out var programGuid))
            {
                onProgress?.Invoke(new Progress("Fetching GPU program from cache...", 1f));

                return new Result<Guid?>(programGuid, Error.None, null);
            }

            // The metadata JSON is parsed on every cache miss; without a kernel name there is
            // nothing to compile.
            var metadata = source.ParseMetadata();

            if (metadata.EntryPoint is null)
            {
                onProgress?.Invoke(new Progress("No entry point defined in metadata, cannot create program."));
                return new Result<Guid?>(null, Error.BadMetadata, "No entry point defined in metadata");
            }

            onProgress?.Invoke(new Progress("Building GPU program..."));
            try
            {
                // Compiles the source with the single entry point named in the metadata and passes
                // the metadata title along.
                var program = ComputeContext.CreateProgram(source.Source, [metadata.EntryPoint], null, metadata.Title);
                // Each build gets a fresh Guid, so building the same source again after deletion
                // yields a different handle.
                var guid = Guid.NewGuid();

                // Cache GPU program
                ProgramCache[source] = guid;
                Programs[guid] = program;

                onProgress?.Invoke(new Progress(1));
                return new Result<Guid?>(guid, Error.None, null);
            }
            catch (ProgramBuildFailedException e)
            {
                onProgress?.Invoke(new Progress("Failed to build GPU program."));
                // The build log is returned as the message so callers can show the compiler's
                // diagnostics.
                return new Result<Guid?>(null, Error.ComputeProgramBuildFailed, e.BuildLog);
            }
        }

        /// <summary>
        /// Registers a program built elsewhere under a Guid the caller chooses, replacing any
        /// existing mapping for that source or Guid.
        /// </summary>
        public void AddProgram(in EffectSource source, Guid programGuid, IProgram program)
        {
            ProgramCache[source] = programGuid;
            Programs[programGuid] = program;
        }

        public bool DeleteProgramForSource(in EffectSource source)
        {
            // Clears both maps and disposes the program; returns false only when the source had no
            // mapping.
            if (ProgramCache.TryRemove(source, out Guid guid))
            {
                if (Programs.TryRemove(guid, out IProgram? program))
                {
                    program.Dispose();
                }

                return true;
            }

            return false;
        }

        public IProgram? Program(Guid guid)
        {
            if (Programs.TryGetValue(guid, out IProgram program))
            {
                return program;
            }

            return null;
        }

        /// <summary>
        /// Scans the whole cache and hashes every cached source. It returns the first match in
        /// dictionary enumeration order, which is unspecified, or null when nothing matches.
        /// </summary>
        public KeyValuePair<string, EffectSource>? Find(string sha1)
        {
            var entries = SourceCache.Where(entry => entry.Value.GetSHA1() == sha1);

            if (entries.Any())
            {
                return entries.First();
            }

            return null;
        }

        /// <summary>
        /// Returns the trimmed text between the first startToken and the next endToken after it.
        /// For "```code\nx\n```" the start lands after "```code" and the end at the closing fence,
        /// giving "x". When no closing fence exists, the slice stops one character before the end
        /// of the input.
        /// </summary>
        private string? ExtractString(string input, string startToken, string endToken)
        {
            var startIndex = input.IndexOf(startToken);

            if (startIndex == -1)
                return null;

            startIndex += startToken.Length;

            var endIndex = input.IndexOf(endToken, startIndex);

            if (endIndex == -1)
                endIndex = input.Length - 1;

            return input
               .Substring(startIndex, endIndex - startIndex)
               .Trim();

        }
    }
}
