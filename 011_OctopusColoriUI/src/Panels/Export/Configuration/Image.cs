/*
 * Provides the export page for still-image output, letting the user pick an image codec, an output
 * folder and codec quality options, and deriving the output filename. The codec list is the
 * license's image formats that support encoding, plus a Match Source entry. Picking a codec stores
 * it in the publish configuration and calls OnCodecChanged. That call rebuilds the whole page, so
 * the quality controls and the filename extension follow the new codec. The folder choice and the
 * filename are also written straight to the publish configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Core.Publish;
using Octopus.Colori.UI;
using Octopus.Colori.UI.Commands;

namespace Octopus.Colori.UI.Panels.Export.Configuration;

public class Image : File
{
    private DropDownWithLabel Codec { get; }

    public Image(ILicense license, IAppSession session, PublishTree publishTree) : base("Image file options", session, publishTree, FontIconGlyph.ImageFile)
    {
        // This is a deferred query, so it is re-evaluated on each enumeration, including every
        // time the menu is built.
        var codecs = license.SupportedFormats.Where(f => f is ISupportedImageFormat && f.Operation == SupportedFormatOperation.Encode).Select(f => f.Codec).Distinct();

        // A stored codec that is neither Match Source nor among the licensed encode codecs is
        // replaced with the first licensed one. This requires at least one such codec.
        if (session.PublishConfiguration.ImageCodec != Core.Codec.MatchSource && !codecs.Contains(session.PublishConfiguration.ImageCodec))
        {
            session.PublishConfiguration.ImageCodec = codecs.First();
        }

        Func<DropDown, ContextMenu> dropDownMenu = (dropDown) => {
            var menu = new ContextMenu();

            menu.Items.Add(new MenuItem() {
                Header = "Match Source",
                IsChecked = session.PublishConfiguration.ImageCodec == Core.Codec.MatchSource,
                ToggleType = MenuItemToggleType.Radio,
                Command = new Lambda(() => {
                    session.PublishConfiguration.ImageCodec = Core.Codec.MatchSource;
                    OnCodecChanged(license.SupportedFormats, publishTree.ItemsToPublish);
                })
            });

            menu.Items.Add(new Separator());

            foreach (var codec in codecs)
            {
                menu.Items.Add(new MenuItem() {
                    Header = codec.CodecDescription(),
                    IsChecked = codec == session.PublishConfiguration.ImageCodec,
                    ToggleType = MenuItemToggleType.Radio,
                    Command = new Lambda(() => {
                        session.PublishConfiguration.ImageCodec = codec;
                        OnCodecChanged(license.SupportedFormats, publishTree.ItemsToPublish);
                    })
                });
            }

            return menu;
        };

        // This starting label is overwritten by OnCodecChanged below, which shows the stored codec
        // or Match Source.
        Codec = new DropDownWithLabel("Format", codecs.First().CodecDescription(), dropDownMenu);

        OnCodecChanged(license.SupportedFormats, publishTree.ItemsToPublish);
    }

    protected override void UpdateFilename(HashSet<IPublishable> itemsToPublish)
    {
        // Only a single clip gets a concrete name: the stem of the item's name plus the first
        // extension of a container. The container is the chosen codec's default, or the clip's own
        // container under Match Source. For an item named shot.mov, that extension is appended to
        // the stem shot.
        if (itemsToPublish.Count == 1 && itemsToPublish.First() is IItem item && item is IClip clip)
        {
            var container = Session.PublishConfiguration.ImageCodec != Octopus.Colori.Core.Codec.MatchSource ? Session.PublishConfiguration.ImageCodec.DefaultContainer() : clip.Container;

            Session.PublishConfiguration.Filename = $"{Path.GetFileNameWithoutExtension(item.Name)}{container.Extension(true).First()}";

            // The configuration is set first, so the name is stored even though TextChanged
            // ignores this edit while the field is still disabled.
            Filename.TextBox.Content.Text = Session.PublishConfiguration.Filename;
            Filename.IsEnabled = true;
        }
        else
        {
            // Several items or a non-clip item give no single name. Null is stored, and the field
            // is disabled before the placeholder text is set, so TextChanged does not save the
            // placeholder.
            Session.PublishConfiguration.Filename = null;
            Filename.IsEnabled = false;
            Filename.TextBox.Content.Text = "Match Source";
        }
    }

    private void OnItemsToPublishChanged(object sender, HashSet<IPublishable> e)
        => UpdateFilename(e);

    /// <summary>
    /// Opens a folder picker that starts at the current output folder. Choosing a folder stores its
    /// path and updates the link text, while cancelling leaves both unchanged.
    /// </summary>
    private async Task OnClickLocation(Hyperlink hyperlink)
    {
        var sm = (TopLevel.GetTopLevel(this) as Window).StorageProvider;

        var startLocation = sm.TryGetFolderFromPathAsync(Session.PublishConfiguration.ImageOutputFolder.LocalPath).Result;

        var result = await sm.OpenFolderPickerAsync(new() {
            Title = "Select destination folder",
            AllowMultiple = false,
            SuggestedStartLocation = startLocation
        });

        if (result.Count > 0)
        {
            Session.PublishConfiguration.ImageOutputFolder = result[0].Path;
            hyperlink.Text = Session.PublishConfiguration.ImageOutputFolder.LocalPath;
        }
    }

    private void OnCodecChanged(IReadOnlyCollection<ISupportedFormat> supportedFormats, HashSet<IPublishable> itemsToPublish)
    {
        Codec.DropDown.Value.Text = Session.PublishConfiguration.ImageCodec == Core.Codec.MatchSource? "Match Source" : Session.PublishConfiguration.ImageCodec.CodecDescription();

        // The page is rebuilt from scratch in a fixed order: filename, location link, codec
        // drop-down, then the encoder's quality options.
        Content.Children.Clear();

        Content.Children.Add(Filename);
        Content.Children.Add(new OptionSeparator(new Thickness(0, 7, 0, 1)));

        Func<Hyperlink, ContextMenu> hyperlinkMenu = (hyperlink) => {
            var menu = new ContextMenu();

            menu.Items.Add(new MenuItem() {
                Header = OperatingSystem.IsMacOS()? "Show in Finder..." : "Open in Explorer...",
                Icon = new MenuItemIcon(FontIconGlyph.Explorer, true),
                Command = new Lambda(() => {
                    App.ShowInFileNavigator(Session.PublishConfiguration.ImageOutputFolder.LocalPath);
                })
            });

            return menu;
        };

        var locationChooserAndLink = new HyperlinkWithLabel("Location", Session.PublishConfiguration.ImageOutputFolder.LocalPath, OnClickLocation, hyperlinkMenu);

        locationChooserAndLink.Hyperlink.MaxWidth = 160;

        Content.Children.Add(locationChooserAndLink);

        Content.Children.Add(new OptionSeparator(new Thickness(0, 0, 0, 6)));

        Content.Children.Add(Codec);

        var encoder = App.Instance.License.FindEncoder(Session.PublishConfiguration.ImageCodec, Session.PublishConfiguration.ImageCodec.DefaultContainer(), Session.User);
        // When no encoder matches the codec, its default container and the user, the page shows no
        // quality controls.
        if (encoder != null) {
            PopulateQualityOptions(encoder, Session.PublishConfiguration.ImageCodec, Content.Children);
        }
        
        // This runs last so that the filename extension reflects the codec just chosen.
        UpdateFilename(itemsToPublish);
    }
}
