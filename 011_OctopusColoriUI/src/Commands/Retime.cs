/*
 * Applies a playback rate to a list of video clips through a Retime action. If the monitor's
 * source is a video that is playing, it is paused before the action is dispatched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Project;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI.Commands;

public class Retime : ICommand
{
    /// <summary>
    /// Nullable; a null rate is passed on unchanged to the Retime action.
    /// </summary>
    private Rational? PlaybackRate { get; }
    private IActions Actions { get; }
    private IMonitor? Monitor { get; }

    public Retime(IActions actions, Rational? playbackRate, IMonitor? monitor)
    {
        this.PlaybackRate = playbackRate;
        this.Actions = actions;
        this.Monitor = monitor;
    }

    public bool CanExecute(object? parameter)
    {
        // The parameter must be a non-empty IReadOnlyList<IVideoClip>, so a plain list of IItem
        // does not match; Execute repeats the same check.
        return parameter is IReadOnlyList<IVideoClip> items && items.Any();
    }

    public event EventHandler? CanExecuteChanged;

    public void Execute(object? parameter)
    {
        if (parameter is IReadOnlyList<IVideoClip> items && items.Any())
        {
            if (this.Monitor?.Source != null)
            {
                if (this.Monitor.Source is IVideoPlayback playback && playback.IsPlaying)
                    playback.Pause();
            }

            this.Actions.Do(new Colori.Core.Actions.Retime(items.OfType<IVideoClip>().ToList(), this.PlaybackRate));
        }
    }
}
