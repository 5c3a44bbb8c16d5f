/*
 * Base for the effect-panel drop-downs. It passes the title to the labelled drop-down, keeps the
 * caller's Id and caps the inner drop-down's width at 234.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Correction = Octopus.Colori.Correction.Effects.Controls;

namespace Octopus.Colori.UI.Panels.Effects.Controls;

public class DropDown : UI.DropDownWithLabel
{
    public string Id { get; protected set; }

    public DropDown(string id, string title) : base(title)
    {
        Id = id;
        DropDown.MaxWidth = 234;
    }
}
