/*
 * Adds an audio page to export configuration, where the user picks the audio codec and sets its
 * quality options. The drop-down menu lists Match Source, No Audio, and each audio codec the
 * licence can write. Picking an item stores the codec in the session's publish configuration and
 * calls OnCodecChanged. OnCodecChanged raises CodecChanged, relabels the drop-down and rebuilds
 * the quality controls from the encoder found for the session's video codec and container. The
 * constructor makes the same call once so the page starts in step with the stored codec.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using OpenTK.Mathematics;
using Octopus.Colori.Core;
using Octopus.Colori.UI.Commands;
using System;

namespace Octopus.Colori.UI.Panels.Export.Configuration
{
    public class Audio
        : Codec
    {
        public event EventHandler CodecChanged;

        /// <summary>
        /// This property shares its name with the Core.Codec type, so codec values in this class
        /// are written as Core.Codec.Match and Core.Codec.None.
        /// </summary>
        private DropDownWithLabel Codec { get; }

        public Audio(ILicense license, IAppSession session) : base(session, "Audio", FontIconGlyph.Volume, "Audio options", false)
        {
            // Match Source and No Audio come first, then the audio codecs the licence can write.
            var codecs = license.SupportedFormats.Where(f => f is ISupportedVideoFormat && f.Operation == SupportedFormatOperation.Write && f.Codec.IsAudio())
                .Select(f => f.Codec).Distinct();

            // Builds a new menu on each call, so the radio check matches the codec stored in the
            // session at that moment.
            Func<DropDown, ContextMenu> dropDownMenu = (dropDown) =>
            {
                var menu = new ContextMenu();
                // Prepending None and then Match puts Match Source first and No Audio second,
                // ahead of the licensed codecs.
                foreach (var codec in codecs.Prepend(Core.Codec.None).Prepend(Core.Codec.Match))
                {
                    menu.Items.Add(new MenuItem()
                    {
                        Header = codec == Core.Codec.Match ? "Match Source" : codec == Core.Codec.None ? "No Audio" : codec.CodecDescription(),
                        IsChecked = codec == session.PublishConfiguration.AudioCodec,
                        ToggleType = MenuItemToggleType.Radio,
                        Command = new Lambda(() =>
                        {
                            // The codec is stored before OnCodecChanged runs, so the label, the
                            // listeners and the quality options all read the new value.
                            session.PublishConfiguration.AudioCodec = codec;
                            OnCodecChanged(license);
                        })
                    });
                }
                return menu;
            };

            Codec = new DropDownWithLabel("Codec", string.Empty, dropDownMenu);
            Content.Children.Add(Codec);
            // Codec is already assigned here, so the label is set on this first call; CodecChanged
            // listeners attached later do not see it.
            OnCodecChanged(license);
        }

        private void OnCodecChanged(ILicense license)
        {
            CodecChanged?.Invoke(this, EventArgs.Empty);

            if (Codec != null)
            {
                switch (Session.PublishConfiguration.AudioCodec)
                {
                    case Core.Codec.Match:
                        Codec.DropDown.Value.Text = "Match Source";
                        break;

                    case Core.Codec.None:
                        Codec.DropDown.Value.Text = "No Audio";
                        break;

                    default:
                        Codec.DropDown.Value.Text = Session.PublishConfiguration.AudioCodec.CodecDescription();
                        break;
                }
            }

            // Clears every child after index 0 before repopulating, so options from the previous
            // codec do not pile up.
            Content.Children.RemoveRange(1, Content.Children.Count - 1);

            // Quality options come from the encoder for the session's video codec, container and
            // user; if none is found as an IVideoEncoder, only the child at index 0 remains.
            if (license.FindEncoder(Session.PublishConfiguration.VideoCodec, Session.PublishConfiguration.VideoContainer, Session.User) is IVideoEncoder videoEncoder)
            {
                PopulateQualityOptions(videoEncoder, Session.PublishConfiguration.AudioCodec, Content.Children);
            }
        }
    }
}
