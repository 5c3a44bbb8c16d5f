/*
 * Bakes a list of effects plus a correction state into a .cube LUT file. The constructor works on
 * a clone of the given state and clones of the effects, with bypass cleared on every clone.
 * CanExecute checks whether that state changes anything. ExecuteAsync asks for a target file,
 * builds the LUT on the default compute queue and serializes it.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using DotNext.Collections.Generic;
using Octopus.Colori.Core;
using Octopus.Colori.Core.IO.Lut;
using Octopus.Colori.Correction;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.UI.OpenGL;
using System.Linq;
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands
{
    public class CreateLut :
        AsyncCommand,
        ICommand
    {
        private ProjectWindow ProjectWindow { get; }
        private IState State { get; }

        private ICorrection Correction { get; }

        public event EventHandler? CanExecuteChanged;

        public CreateLut(ProjectWindow projectWindow, ICorrection correction, IState correctionState, IReadOnlyList<IEffect> effects)
        {
            ProjectWindow = projectWindow;
            this.Correction = correction;
            this.State = correctionState.Clone();

            // Bypass is cleared on the copies only, so effects switched off in the source still go
            // into the LUT.
            var effectsCopy = effects.Select(e => e.Clone()).ToList();
            effectsCopy.ForEach(e => e.Bypass = false);
            
            this.State.Effects.Clear();
            // Only custom effects go into the effect list; temperature and exposure are controlled
            // by their own state entries below.
            this.State.Effects.AddAll(effectsCopy.OfType<ICustomEffect>());

            // Temperature stays active only when a Temperature effect was in the list.
            this.State.Temperature.Bypass = !effectsCopy.OfType<Correction.Effects.Temperature>().Any();
            if (effectsCopy.OfType<Correction.Effects.Exposure>().Any())
            {
                this.State.Exposure.Bypass = false;
            }
            else
            {
                // Without an Exposure effect, the explicit gamma space is also cleared and the LUT
                // set to none, so neither goes into the result.
                this.State.Exposure.Bypass = true;
                this.State.ExplicitGammaSpace = null;
                this.State.Lut = Lut.None;
            }
        }

        public bool CanExecute(object? parameter)
        {
            // Returns false only when temperature and exposure are each bypassed or at defaults,
            // no custom effects remain and no LUT is set. For example, an empty effect list
            // bypasses both and sets Lut.None in the constructor, so the command is disabled.
            if (this.State.Temperature.Bypass || this.State.Temperature.IsDefaults)
            {
                if (this.State.Exposure.Bypass || this.State.Exposure.IsDefaults)
                {
                    if (!this.State.Effects.Any())
                    {
                        return this.State.Lut != Lut.None;
                    }
                }
            }

            return true;
        }

        protected async override Task ExecuteAsync(object? parameter)
        {
            var result = await this.ProjectWindow.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions() { Title = "Create LUT", ShowOverwritePrompt = true, DefaultExtension = "cube", FileTypeChoices = [new FilePickerFileType("LUT") { Patterns = ["*.cube"] }] });
            // Null means the save dialog was cancelled.
            if (result is null)
                return;

            var queue = App.Instance.ComputeContext.DefaultQueue;
            // The LUT is named after the chosen file name without its extension.
            var lutResult = this.Correction.CreateLut(System.IO.Path.GetFileNameWithoutExtension(result.Path.LocalPath), this.State, queue, 33);

            if (lutResult.Error.IsError())
            {
                this.ProjectWindow.ShowPopup($"Failed to create LUT\n\n{lutResult.Error}");
                return;
            }

            // A null value without an error writes nothing and shows no message.
            if (lutResult.Value is not null)
            {
                // The LUT is disposed after serializing, whether or not writing it succeeds.
                using var lut = lutResult.Value;

                var error = lut.Serialize(result.Path, queue);
                if (error.IsError())
                {
                    this.ProjectWindow.ShowPopup($"Failed to write LUT to {result.Path}\n\n{error}");
                }
            }
        }
    }
}
