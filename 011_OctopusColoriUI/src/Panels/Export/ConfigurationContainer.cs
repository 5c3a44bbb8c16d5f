/*
 * Holds the export settings as tabbed pages and keeps the tabs matched to what is being published.
 * On the first load it builds Video, Resize and Audio pages and subscribes to the publish tree's
 * ItemsToPublishChanged event. Each time the set of items changes, an Image page is added or
 * removed, the Video and Audio tabs are shown or hidden, and titles switch between singular and
 * plural. AddPage and RemovePage keep Pages, the tab items and the title and icon subscriptions
 * together, and TabItemForPage links each page back to its tab.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using OpenTK.Mathematics;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Core.Publish;
using Octopus.Colori.UI.Panels.Export.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Colori.UI.Panels.Export
{
    public class ConfigurationContainer
        : TabContainer
    {
        public IList<Page> Pages { get; }

        ProjectWindow ProjectWindow { get; set; }

        public ConfigurationContainer()
        {
            VerticalAlignment = VerticalAlignment.Top;
            Width = 330;
            Margin = new Avalonia.Thickness(10, 0, 0, 0);

            Pages = new List<Page>();
            TabHeadersContainer.Margin = new Avalonia.Thickness(0, 0, 0, 8);
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);

            // The pages and subscriptions are created only when IsFirstLoad holds, not again on
            // later loads.
            if (IsFirstLoad)
            {
                var license = App.Instance.License;
                var session = App.Instance.Session;
                // The container must sit inside a ProjectWindow; under any other root
                // ProjectWindow is null and the next line throws.
                ProjectWindow = VisualRoot as ProjectWindow;

                ProjectWindow.PublishPanelTree.ItemsToPublishChanged += ItemsToPublishChanged;

                // Pages start in the order Video, Resize, Audio, so Pages.First() below is the
                // Video page.
                AddPage(new Configuration.Video(license, session, ProjectWindow.PublishPanelTree));
                AddPage(new Configuration.Resize(session));
                AddPage(new Configuration.Audio(license, session));
                // Attached after the Audio constructor has made its own OnCodecChanged call, so
                // that first call does not change the tab icon.
                Pages.OfType<Configuration.Audio>().First().CodecChanged += OnAudioCodecChanged;

                ActivateTab(TabItemForPage(Pages.First()));
            }
        }

        void ItemsToPublishChanged(object sender, HashSet<IPublishable> e)
        {
            bool containsImage = e.Any(p => p is ImageClip);
            bool containsVideo = e.Any(p => p is VideoClip);
            Configuration.Image image = Pages.OfType<Configuration.Image>().FirstOrDefault();
            var video = Pages.OfType<Configuration.Video>().First();
            var audio = Pages.OfType<Configuration.Audio>().First();

            // An empty set, or one with neither image nor video clips, leaves the tabs and titles
            // as they are.
            if (!containsImage && !containsVideo)
            {
                return;
            }

            if (containsImage)
            {
                if (image == null)
                {
                    image = new Configuration.Image(App.Instance.License, App.Instance.Session, ProjectWindow.PublishPanelTree);
                    // Index 1 places the Image tab right after Video and activates it, while
                    // Pages.Add appends the page last, so Pages order and tab order can differ.
                    AddPage(image, 1, true);
                }
            }
            else
            {
                if (image != null)
                {
                    RemovePage(image);
                }
            }

            if (image != null)
            {
                // With two images and one video the titles become Images and Videos; with images
                // only they are Image and Video.
                image.Title = containsImage && containsVideo ? "Images" : "Image";
            }

            // After the early return this branch runs exactly when videos are present; image-only
            // sets hide the Video and Audio tabs.
            if (containsVideo || !containsImage)
            {
                ShowTab(TabItemForPage(video));
                ShowTab(TabItemForPage(audio));
            }
            else
            {
                if (containsImage)
                {
                    HideTab(TabItemForPage(video));
                    HideTab(TabItemForPage(audio));
                }
            }

            video.Title = containsImage && containsVideo ? "Videos" : "Video";
        }

        /// <summary>
        /// Hides the base AddPage. The subscriptions keep the tab header in step with later title
        /// or icon changes on the page.
        /// </summary>
        private new void AddPage(Page page, uint? index = null, bool activate = false)
        {
            page.TitleChanged += OnPageTitleOrIconChanged;
            page.IconChanged += OnPageTitleOrIconChanged;

            Pages.Add(page);
            AddTab(new TabItem()
            {
                Header = page.Title,
                Child = page,
                HeaderIcon = FontIcon.GlyphString(page.Icon),
                HeaderIconFilled = page.IconFilled,
                ToolTip = page.ToolTip,
            }, false, index, activate);
        }

        private void RemovePage(Page page)
        {
            // Unsubscribing first stops a removed page from writing to a tab.
            page.TitleChanged -= OnPageTitleOrIconChanged;
            page.IconChanged -= OnPageTitleOrIconChanged;

            var tabItem = TabItemForPage(page);
            if (tabItem != null)
            {
                RemoveTab(tabItem);
            }

            Pages.Remove(page);
        }

        TabItem TabItemForPage(Page page)
        {
            // Returns null when the page has no tab, so every caller checks before use.
            return TabItems.FirstOrDefault(t => t.Child == page);
        }

        void OnPageTitleOrIconChanged(object sender, Page page)
        {
            var tabItem = TabItemForPage(page);
            if (tabItem != null)
            {
                // Only the header text and icon are refreshed; IconFilled and ToolTip keep the
                // values set in AddPage.
                tabItem.Header = page.Title;
                tabItem.HeaderIcon = FontIcon.GlyphString(page.Icon);
            }
        }

        private void OnAudioCodecChanged(object sender, EventArgs e)
        {
            var tabItem = TabItemForPage(Pages.OfType<Configuration.Audio>().First());
            if (tabItem != null)
            {
                // Only No Audio shows the muted icon; Match Source and every real codec show the
                // normal volume icon.
                tabItem.HeaderIcon = FontIcon.GlyphString(App.Instance.Session.PublishConfiguration.AudioCodec == Core.Codec.None ? FontIconGlyph.VolumeMuted : FontIconGlyph.Volume);
            }
        }
    }
}
