using Avalonia.Controls;
using Avalonia.Layout;
using OpenTK.Mathematics;
using Octopus.Colori.Core;
using Octopus.Colori.UI.Commands;
using System;

namespace Octopus.Colori.UI.Panels.Export.Configuration
{
    /// <summary>
    /// Audio export page; when the codec changes it relabels the dropdown and rebuilds the quality
    /// options.
    /// </summary>
    public class Audio
        : Codec
    {
        public event EventHandler CodecChanged;

        private DropDownWithLabel Codec { get; }

        private void OnCodecChanged(ILicense license)
        {
            // Raised first so the container icon updates even if the rest fails.
            CodecChanged?.Invoke(this, EventArgs.Empty);

            if (Codec != null)
            {
                switch (Session.PublishConfiguration.AudioCodec)
                {
                    // Match and None have fixed labels; other codecs use their description.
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

            // Keeps the first child, the codec dropdown, and clears the old options beneath it.
            Content.Children.RemoveRange(1, Content.Children.Count - 1);

            // Quality options come from the encoder for the current video codec and container;
            // with no encoder found, only the dropdown stays.
            if (license.FindEncoder(Session.PublishConfiguration.VideoCodec, Session.PublishConfiguration.VideoContainer, Session.User) is IVideoEncoder videoEncoder)
            {
                PopulateQualityOptions(videoEncoder, Session.PublishConfiguration.AudioCodec, Content.Children);
            }
        }
    }
}
