/*
 * Custom effect defined by a text prompt and a generated compute program. It holds the source and
 * a program id into the effect cache, builds the program from source when first needed, and runs
 * it over an image with a fixed argument layout. Build results arrive through Update or
 * BuildFromSource. Both swap in new controls while carrying over matching user values, then raise
 * ControlsUpdated. EffectTime turns a frame index and a length in frames into seconds for the time
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OpenTK.Mathematics;
using Octopus.Colori.Core;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Correction.Effects.Controls;
using Octopus.Colori.Correction.Effects.Library;

namespace Octopus.Colori.Correction;

public class PromptEffect : ICustomEffect
{
    public string Name { get; private set; }
    /// <summary>
    /// Id of the compiled program in the effect cache; it stays null until a build succeeds or
    /// Update supplies one.
    /// </summary>
    public Guid? Program { get; private set; } = null;
    public EffectSource? Source { get; protected set; }
    public bool Valid => Program != null && Source != null;
    /// <summary>
    /// Set from the result of the build that Apply triggers; cleared when Update leaves the effect
    /// valid.
    /// </summary>
    public bool Blacklist { get; protected set; } = false;
    
    public bool Bypass { get; set; } = false;
    public string Prompt { get; protected set; }
    public string DraftPrompt { get; set; }
    public string? Icon => null;
    public IReadOnlyList<IControl> Controls { get; protected set; } = [];
    
    public event EventHandler? ControlsUpdated;
    
    public bool IsDefaults
    {
        get
        {
            // Unlike InternalEffect, Choice controls are compared here; any other control type
            // throws NotImplementedException.
            foreach (var control in Controls)
            {
                switch (control)
                {
                    case IRangeControl c:
                    {
                        if (c.Value != c.DefaultValue) return false;
                        break;
                    }
                    
                    case ColorPicker c:
                    {
                        if (c.Value != c.DefaultValue) return false;
                        break;
                    }
                    
                    case Choice c:
                    {
                        if (c.Value != c.DefaultValue) return false;
                        break;
                    }
                    
                    default:
                        throw new NotImplementedException();
                }
            }

            return true;
        }
    }

    public PromptEffect(string name)
    {
        Name = name;
        Prompt = string.Empty;
        DraftPrompt = string.Empty;
    }
    
    public PromptEffect(string name, string prompt, in EffectSource? source, IReadOnlyList<IControl> controls)
    {
        Name = name;
        Prompt = prompt;
        DraftPrompt = prompt;
        Source = source;
        Controls = controls;
    }

    /// <summary>
    /// An effect read from a library or imported file; its source joins the effect cache so that
    /// projects using it can store it.
    /// </summary>
    public PromptEffect(in Entry entry, IEffectCache effectCache) : this(entry, entry.Source?.ParseMetadata(), effectCache)
    {
    }

    /// <summary>
    /// The metadata title takes precedence over the entry name, and the metadata controls take
    /// precedence over an empty list. The source is registered in the cache under the prompt text.
    /// </summary>
    private PromptEffect(Entry entry, EffectSourceMetadata? metadata, IEffectCache effectCache)
        : this(metadata?.Title ?? entry.Name, entry.Prompt, entry.Source, metadata?.Controls ?? [])
    {
        if (Source is { } source)
        {
            effectCache.AddSource(Prompt, source);
        }
    }

    public IControl? ControlById(string id)
    {
        foreach (var control in Controls)
        {
            if (control.Id == id) return control;
        }
        
        return null;
    }
    
    public bool Apply(IEffectCache effectCache, IImage2D input, IImage2D output, IQueue queue, in Vector2i dimensions, in EffectTime? time = null)
    {
        // The first Apply without a program builds synchronously by blocking on the task's Result,
        // and a failure sets Blacklist. While Program stays null, every later Apply tries the
        // build again.
        if (Program == null)
        {
            if (Source != null)
            {
                Trace.WriteLine($"No program for prompt effect '{Name}', building from source...");
                
                Action<Progress>? onProgress = (Progress progress) =>
                {
                    Trace.WriteLine(progress.Information);
                };

                Blacklist = !BuildFromSource(effectCache, onProgress).Result;
            }
        }
        
        // A missing program, or an id the cache does not resolve, makes Apply return false without
        // running anything.
        IProgram? program = Program is not null ? effectCache.Program((Guid)Program) : null;
        if (program is null)
        {
            return false;
        }
        
        // Only the program's first function is run.
        var function = program.Functions.First();
        
        // Argument layout: input, output, time in seconds, frame, duration in seconds, then one
        // argument per control in Controls order. This gives the 5 + control count that
        // BuildFromSource checks.
        uint i = 0;
        program.SetArgument(function, i++, input);
        program.SetArgument(function, i++, output);
        
        float timeSeconds = 0;
        float durationSeconds = 0;
        uint frame = 0;

        // Without a time, all three time arguments are zero.
        if (time is not null)
        {
            timeSeconds = (float)time.Value.Time.TotalSeconds; 
            durationSeconds = (float)time.Value.Duration.TotalSeconds; 
            frame = time.Value.Frame; 
        }
        
        program.SetArgument(function, i++, timeSeconds);
        program.SetArgument(function, i++, frame);
        program.SetArgument(function, i++, durationSeconds);
        
        foreach (var control in Controls)
        {
            switch (control)
            {
                case IRangeControl c:
                {
                    program.SetArgument(function, i++, c.Value);
                    break;
                }
                
                case ColorPicker c:
                {
                    // Colors are passed as a four-float vector in RGBA order.
                    var value = new Vector4(c.Value.R, c.Value.G, c.Value.B, c.Value.A);
                    program.SetArgument(function, i++, ref value);
                    break;
                }
                
                case Choice c:
                {
                    program.SetArgument(function, i++, c.Value);
                    break;
                }
                
                default:
                    throw new NotImplementedException();
            }
        }

        program.Run2D(queue, function, dimensions);
        
        return true;
    }
    
    public virtual void Update(BuildArtifact buildArtifact)
    {
        // Every field is replaced from the artifact, even when Program or Source is null;
        // Blacklist is cleared only when both are set.
        Name = buildArtifact.Name;
        Source = buildArtifact.Source;
        Program = buildArtifact.Program;
        DraftPrompt = buildArtifact.Prompt;
        Prompt = buildArtifact.Prompt;

        UpdateControls(buildArtifact.Controls);

        if (Valid)
        {
            Blacklist = false;
        }
    }
    
    public Task<bool> BuildFromSource(IEffectCache effectCache, Action<Progress>? onProgress)
    {
        // Runs on the thread pool and writes Name, Program and Controls from there. Apply waits
        // for it, while other callers receive the task.
        return Task.Run(() =>
        {
            if (Source == null)
            {
                return false;
            }
            
            EffectSourceMetadata metadata = Source.Value.ParseMetadata();
            var effectName = metadata.Title;

            // An empty or missing title keeps the current name.
            if (!string.IsNullOrEmpty(effectName))
            {
                Name = effectName;
            }
            
            var program = effectCache.ProgramForSource(Source.Value, onProgress);
            if (program.Value == null)
            {
                return false;
            }
            
            var api = effectCache.Program((Guid)program.Value);
            // A program is rejected, leaving Program unset, when its first function does not take
            // five fixed arguments plus one per metadata control. Example: three controls need
            // eight arguments.
            if ((ulong)(5 + metadata.Controls.Count) != api.ArgumentCount(api.Functions[0]))
            {
                return false;
            }
            
            Program = program.Value;
            UpdateControls(metadata.Controls);

            // The source is registered under the prompt only when a prompt exists.
            if (!string.IsNullOrEmpty(Prompt))
            {
                effectCache.AddSource(Prompt, (EffectSource)Source);
            }
            
            return true;
        });
    }
    
    private void UpdateControls(IReadOnlyList<IControl> newControls)
    {
        // Values carry over by id and type. A new control without a predecessor of the same id and
        // type keeps its own value.
        foreach (var c in newControls)
        {
            var oldControl = ControlById(c.Id);
            if (oldControl == null)
            {
                continue;
            }
            
            if (c is IRangeControl rS)
            {
                if (oldControl is IRangeControl rC)
                {
                    rS.Value = rC.Value;
                    continue;
                }
            }
                
            if (c is ColorPicker cS)
            {
                if (oldControl is ColorPicker cC)
                {
                    cS.Value = cC.Value;
                    continue;
                }
            }
                
            if (c is Choice chS)
            {
                // A choice keeps its old index only when that index exists in the new options and
                // names the same option. Example: old index 2 over A,B,C with new options A,B,C,D
                // keeps 2. With new options A,C,B, the new control's own value stays.
                if (oldControl is Choice chC && chC.Value < chS.Options.Count)
                {
                    if (chS.Options[chC.Value] == chC.Options[chC.Value])
                    {
                        chS.Value = chC.Value;
                    }
                }
            }
        }
        
        // Listeners are notified after the list is replaced, so handlers see the new controls.
        Controls = newControls;
        ControlsUpdated?.Invoke(this, EventArgs.Empty);
    }

    public IEffect Clone()
    {
        // Controls are cloned so that edits to the clone do not reach the original. The event is
        // cleared so the clone does not notify the original's subscribers.
        var clone = (PromptEffect)MemberwiseClone();
        clone.Controls = Controls
            .Select(c => c.Clone())
            .ToList();

        clone.ControlsUpdated = null;

        return clone;
    }

    /// <summary>
    /// Explicit interface implementation that forwards to the public Apply.
    /// </summary>
    bool ICustomEffect.Apply(IEffectCache effectCache, IImage2D input, IImage2D output, IQueue queue, in Vector2i dimensions, in EffectTime? time)
    {
        return Apply(effectCache, input, output, queue, dimensions: dimensions, time: time);
    }
}

public struct EffectTime
{
    public TimeSpan Time { get; }
    public uint Frame { get; }
    public TimeSpan Duration { get; }
    
    /// <summary>
    /// Example: frame 48 of 96 at 24 fps gives Time 2 s and Duration 4 s; Frame is cast to 32 bits.
    /// </summary>
    public EffectTime(ulong frame, ulong durationFrames, Core.Maths.Rational framerate)
    {
        Time = TimeSpan.FromSeconds(frame / framerate.ToDouble());
        Frame = (uint)frame;
        Duration = TimeSpan.FromSeconds(durationFrames / framerate.ToDouble());
    }
}
