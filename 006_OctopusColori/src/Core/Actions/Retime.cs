/*
 * Sets one playback rate on several video clips as an undoable action. Each clip's previous rate
 * is stored at construction and written back on undo.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Project;

namespace Octopus.Colori.Core.Actions
{
    public class Retime : IAction
    {
        public string Name { get => "Retime"; }

        public bool Done { get; private set; }

        private IReadOnlyCollection<IVideoClip> Clips { get; }

        private Rational? PlaybackRate { get; }

        private IDictionary<IVideoClip, Rational?> OriginalPlaybackRates { get; }

        public Retime(IReadOnlyCollection<IVideoClip> clipsToRetime, Rational? playbackRate)
        {
            Done = false;
            // A copy is taken, so later changes to the caller's collection do not affect Do or
            // Undo.
            Clips = new List<IVideoClip>(clipsToRetime);
            PlaybackRate = playbackRate;
            // ToDictionary throws if the same clip is passed twice. A null original rate is stored
            // and restored as null.
            OriginalPlaybackRates = Clips.ToDictionary(c => c, c => c.PlaybackRate);
        }

        public bool Do()
        {
            foreach (var item in Clips)
            {
                item.PlaybackRate = PlaybackRate;
            }
            Done = true;
            return Done;
        }
        public void Undo()
        {
            foreach (var item in Clips)
            {
                item.PlaybackRate = OriginalPlaybackRates[item];
            }
            Done = false;
        }
    }
}
