/*
 * Wraps one state change as an undoable action over a set of clips, affecting only the image clips
 * among them. The constructor precomputes each image clip's reverse change from its current
 * correction state and keys it by Guid. Do applies the forward change to each image clip, and Undo
 * applies the stored reverses.
 */
using System;
using System.Collections.Generic;
using Octopus.Colori.Correction;
using Octopus.Colori.Core.Project;

namespace Octopus.Colori.Core.Actions
{
    public class Correction : IAction
    {
        public string Name { get; private set; }

        public bool Done { get; private set; }

        private IReadOnlyCollection<IClip> Clips { get; set; }

        private IStateChange Change { get; set; }

        private Dictionary<Guid, IStateChange> ReverseChanges { get; set; }

        public Correction(IReadOnlyCollection<IClip> clips, IStateChange change)
        {
            Clips = clips;
            Change = change;
            Done = false;
            ReverseChanges = [];
            Name = change.Description;
            foreach (var clip in Clips)
            {
                if (clip is IImageClip imageClip)
                {
                    // The reverse is taken at construction time, before Do runs, so it is based on
                    // the state the clip had when the action was built.
                    ReverseChanges[imageClip.Guid] = change.Reverse(imageClip.CorrectionState);
                }
            }
        }

        public bool Do()
        {
            var done = false;
            foreach (var clip in Clips)
            {
                if (clip is IImageClip imageClip)
                {
                    imageClip.CorrectionState.ApplyChange(Change);
                    done = true;
                }
            }
            // Done becomes true only if at least one clip was an image clip. A selection without
            // image clips makes Do return false, so Actions.Do does not record it.
            Done = done;
            return Done;
        }

        public void Undo()
        {
            foreach (var clip in Clips)
            {
                // Image clips without a stored reverse are left as they are.
                if (clip is IImageClip imageClip && ReverseChanges.TryGetValue(imageClip.Guid, out var reverseChange))
                {
                    imageClip.CorrectionState.ApplyChange(reverseChange);
                }
            }
            Done = false;
        }
    }
}
