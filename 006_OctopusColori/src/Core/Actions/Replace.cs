/*
 * Swaps one clip for a clip imported from another file, as an undoable action. The constructor
 * imports the replacement and copies the original clip's correction state onto it. Do and Undo
 * then only exchange the two clips in the original clip's parent.
 */
using System;
using Octopus.Colori.Core.Project;

namespace Octopus.Colori.Core.Actions
{
    public class Replace : IAction
    {
        public string Name { get; }

        public bool Done { get; private set; }

        private ILicense License { get; }

        private IClip Clip { get; }

        private IClip? Replacement { get; }

        public Replace(ILicense license, IClip clip, Uri replacement, string name = "Replace")
        {
            License = license;
            Done = false;
            Clip = clip;
            Name = name;
            // The import error is discarded. A null Replacement turns Do and Undo into no-ops, but
            // Do still returns true, so the action is recorded.
            Replacement = Project.Clip.Import(License, replacement.LocalPath, out var error);
            // The correction state is copied only when both clips are image clips.
            if (Replacement is IImageClip replacementImageClip && Clip is IImageClip clipImageClip)
            {
                replacementImageClip.CorrectionState.Paste(clipImageClip.CorrectionState);
            }
        }

        public bool Do()
        {
            if (Replacement != null)
            {
                Clip.Parent!.RemoveItems([Clip]);
                Clip.Parent.AddItems([Replacement], false);
            }
            Done = true;
            return Done;
        }
        public void Undo()
        {
            if (Replacement != null)
            {
                Clip.Parent!.RemoveItems([Replacement]);
                Clip.Parent.AddItems([Clip], false);
            }
            Done = false;
        }
    }
}
