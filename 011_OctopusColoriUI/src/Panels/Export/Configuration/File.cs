/*
 * Serves as the base for export pages that write a file. It adds a filename text box and ties it
 * to the set of items being published. Subclasses decide the name in UpdateFilename, which runs
 * once during construction and again whenever the publish tree's item set changes.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Core.Publish;

namespace Octopus.Colori.UI.Panels.Export.Configuration;

public abstract class File : Codec
{
    protected TextBoxWithLabel Filename { get; }

    /// <summary>
    /// Runs from this base constructor, before any subclass constructor body. Overrides may
    /// therefore only use Session, Filename and other members set by base constructors.
    /// </summary>
    protected abstract void UpdateFilename(HashSet<IPublishable> itemsToPublish);

    protected File(string toolTip, IAppSession session, PublishTree publishTree, FontIconGlyph icon = FontIconGlyph.File) : base(session, "File", icon, toolTip, false)
    {
        Filename = new TextBoxWithLabel("Filename");
        Filename.TextBox.Content.HorizontalContentAlignment = HorizontalAlignment.Right;
        Filename.TextBox.Content.MinWidth = 70;
        Filename.TextBox.Content.MaxWidth = 256;
        Filename.TextBox.Content.FontWeight = Avalonia.Media.FontWeight.DemiBold;

        Filename.TextBox.Content.TextChanged += (sender, args) => {
            // Typed text is saved only while the field is enabled and exactly one IItem is being
            // published. This keeps placeholder text shown in a disabled field out of the
            // configuration.
            if (Filename.IsEnabled && publishTree.ItemsToPublish.Count == 1 && publishTree.ItemsToPublish.First() is IItem) {
                Session.PublishConfiguration.Filename = Filename.TextBox.Content.Text;
            }
        };

        UpdateFilename(publishTree.ItemsToPublish);

        publishTree.ItemsToPublishChanged += OnItemsToPublishChanged;
    }

    private void OnItemsToPublishChanged(object sender, HashSet<IPublishable> e)
        => UpdateFilename(e);
}
