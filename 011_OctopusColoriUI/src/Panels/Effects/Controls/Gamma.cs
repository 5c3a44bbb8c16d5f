/*
 * Shows the gamma space of the target clip in a drop-down. Its menu comes from the shared gamma
 * menu, filled for this one clip. The shown label is recomputed on every ChangeGamma raised by the
 * clip's correction state, and once at construction.
 */
using Avalonia.Controls;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Core.Project;
using CorrectionControls = Octopus.Colori.Correction.Effects.Controls;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.IO.Image;

namespace Octopus.Colori.UI.Panels.Effects.Controls;

public class Gamma : DropDown
{
    IImageClip TargetClip { get; set; }
    IActions Actions { get; set; }

    public Gamma(Octopus.Colori.Correction.Effects.Exposure effect, CorrectionControls.Gamma gammaControl, IImageClip targetClip, IActions actions) : base(gammaControl.Id, gammaControl.Label)
    {
        TargetClip = targetClip;
        Actions = actions;

        TargetClip.CorrectionState.StateChanged += OnTargetCorrectionChange;
        UpdateValueString();
    }

    protected override ContextMenu? ProvideMenu(Octopus.Colori.UI.DropDown dropDown)
    {
        var menu = new ContextMenu();
        // The shared gamma menu is given a list holding only this clip, plus the app license and
        // the action history.
        Octopus.Colori.UI.Menus.Gamma.Populate(menu.Items, [TargetClip], App.Instance.License, Actions);
        return menu;
    }

    private void OnTargetCorrectionChange(object? sender, IStateChange change)
    {
        // Any ChangeGamma on this clip refreshes the label; its contents are not inspected.
        if (change is ChangeGamma changeGamma)
        {
            UpdateValueString();
        }
    }

    void UpdateValueString()
    {
        // Precedence goes explicit gamma on the correction state, then the gamma of the clip's
        // Metadata, then Video. For example, with no explicit value and no Metadata, the label is
        // Video's.
        var gamma = GammaSpace.Video;
        if (TargetClip.CorrectionState.ExplicitGammaSpace != null)
        {
            gamma = TargetClip.CorrectionState.ExplicitGammaSpace.Value;
        }
        else if (TargetClip.Metadata is Metadata metadata)
        {
            gamma = metadata.GammaSpace;
        }
        DropDown.Value.Text = gamma.Label();
    }
}
