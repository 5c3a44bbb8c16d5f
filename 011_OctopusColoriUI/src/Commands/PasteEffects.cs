/*
 * Pastes effects from the application clipboard onto the selected clips and handles two clipboard
 * kinds. CustomEffects are cloned and added through an AddEffects action. Effects are split into
 * InternalEffect entries, passed as they are, and ICustomEffect entries, which are cloned; both
 * sets go to a MergeEffects action with an empty set as its second argument. Each paste is
 * recorded as one Correction action labelled "Paste".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.UI.Clipboard;
using Octopus.Colori.Correction;

namespace Octopus.Colori.UI.Commands {
    public class PasteEffects : ICommand {
        public event EventHandler? CanExecuteChanged;


        private IActions Actions { get; }

        private IApplication Application { get; }


        public PasteEffects(IApplication application, IActions actions) {
            Application = application;
            Actions = actions;
        }
        
        public bool CanExecute(object? parameter) {
            if (Application.Clipboard is CustomEffects || Application.Clipboard is Effects) {
                if (parameter is IReadOnlyList<Core.Project.IItem> items) {
                    // The command is enabled for any non-empty item list, even one without clips;
                    // pasting then runs a Correction with an empty clip list.
                    return items.Any();
                }
            }
            return false;
        }

        public void Execute(object? parameter) {
            if (parameter is IReadOnlyList<Core.Project.IItem> items)
                if (items.Any()) {
                    var clipboard = Application.Clipboard;
                    if (clipboard is CustomEffects customEffects) {
                        var effectsCopy = customEffects.Data.Select(e => (ICustomEffect)e.Clone()).ToHashSet();
                        Actions.Do(new Core.Actions.Correction(items.OfType<Core.Project.IClip>().ToList(), new AddEffects(effectsCopy, "Paste")));
                    }
                    else if (clipboard is Effects effects) {
                        // An entry that is neither an InternalEffect nor an ICustomEffect lands in
                        // neither set and is not pasted.
                        var pasteEffects = effects.Data.OfType<InternalEffect>().ToHashSet();
                        var customEffectsCopy = effects.Data.OfType<ICustomEffect>().Select(e => (ICustomEffect)e.Clone()).ToHashSet();
                        Actions.Do(new Core.Actions.Correction(items.OfType<Core.Project.IClip>().ToList(), new MergeEffects(customEffectsCopy, new HashSet<ICustomEffect>(), pasteEffects, "Paste")));
                    }
                }
        }
    }
}
