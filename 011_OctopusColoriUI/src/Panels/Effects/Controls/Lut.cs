/*
 * Shows the target clip's LUT choice. A built-in LUT shows its short label. A custom LUT file
 * shows its file name, plus the error text and the error style when the LUT library lists that
 * file as failed. The text is refreshed at construction, on every ChangeLut, on attach to the
 * visual tree, and on library failure notices for the clip's current custom path. The last of
 * these applies only while the control is attached.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Octopus.Colori.Core.Maths.Color;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Core.Project;
using CorrectionControls = Octopus.Colori.Correction.Effects.Controls;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.IO.Image;
using Path = System.IO.Path;

namespace Octopus.Colori.UI.Panels.Effects.Controls;

public class Lut : DropDown
{
    IImageClip TargetClip { get; set; }
    IActions Actions { get; set; }

    public Lut(Octopus.Colori.Correction.Effects.Exposure effect, CorrectionControls.Lut lutControl, IImageClip targetClip, IActions actions) : base(lutControl.Id, lutControl.Label)
    {
        TargetClip = targetClip;
        Actions = actions;

        TargetClip.CorrectionState.StateChanged += OnTargetCorrectionChange;
        UpdateValueString();

        // With no correction license there is no LUT library, so failure notices are not watched.
        // They are watched only while the drop-down is shown, so drop-downs of earlier clips go.
        if (App.Instance.License.Correction != null)
        {
            var lutLibrary = App.Instance.License.Correction.LutLibrary;
            // One handler instance is kept so that the same delegate can be both added and
            // removed.
            EventHandler<Tuple<Uri, string>> onCustomLutFailed = (_, args) =>
            {
                // Only a failure of the file this clip currently uses as its custom LUT matters.
                if (TargetClip.CorrectionState.Lut == Correction.Lut.LookupTable && TargetClip.CorrectionState.CustomLutPath == args.Item1)
                {
                    UpdateValueString();
                }
            };
            AttachedToVisualTree += (_, _) =>
            {
                // Refreshing on attach picks up failures recorded while the handler was not
                // subscribed.
                UpdateValueString();
                lutLibrary.CustomLutFailed += onCustomLutFailed;
            };
            DetachedFromVisualTree += (_, _) => lutLibrary.CustomLutFailed -= onCustomLutFailed;
        }
    }

    protected override ContextMenu? ProvideMenu(Octopus.Colori.UI.DropDown dropDown)
    {
        var menu = new ContextMenu();
        // When the visual root is not a ProjectWindow, the menu receives null for it.
        Octopus.Colori.UI.Menus.Lut.Populate(menu.Items, [TargetClip], App.Instance.License, Actions, VisualRoot as ProjectWindow);
        return menu;
    }

    private void OnTargetCorrectionChange(object? sender, IStateChange change)
    {
        if (change is ChangeLut changeLut)
        {
            UpdateValueString();
        }
    }

    void UpdateValueString()
    {
        var state = TargetClip.CorrectionState;
        if (state.Lut == Correction.Lut.LookupTable && state.CustomLutPath != null)
        {
            // Only the file name of the local path is shown. For example, a failed `film.cube`
            // shows as `film.cube (error text)`.
            DropDown.Value.Text = Path.GetFileName(state.CustomLutPath.LocalPath);
            if (App.Instance.License.Correction != null && App.Instance.License.Correction.LutLibrary.FailedCustomLuts.TryGetValue(state.CustomLutPath, out var error))
            {
                DropDown.UseErrorStyle = true;
                DropDown.Value.Text += $" ({error})";
            }
            else
            {
                DropDown.UseErrorStyle = false;
            }
        }
        else
        {
            // The error style is cleared for built-in LUTs, and for a LookupTable with no custom
            // path.
            DropDown.UseErrorStyle = false;
            DropDown.Value.Text = state.Lut.ShortLabel();
        }
    }
}
