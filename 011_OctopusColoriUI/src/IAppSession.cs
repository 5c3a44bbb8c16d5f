using Octopus.Colori.Core;
using Octopus.Colori.UI.Panels;

namespace Octopus.Colori.UI
{
    /// <summary>
    /// What the program keeps between runs: recent files, theme, layout, zoom, publish settings,
    /// and the signed-in user of this run.
    /// </summary>
    public interface IAppSession
    {
        Session.RecentFiles RecentProjects { get; }
        Session.RecentFiles RecentImports { get; }
        Session.HueGuides HueGuides { get; }
        Theme.Preset Theme { get; set; }
        ZoomState MonitorZoomState { get; }
        bool ProjectWindowMaximised { get; set; }
        bool FirstRun { get; set; }
        bool MarketingMode { get; }
        Session.PublishConfiguration PublishConfiguration { get; }
        ItemTreeColumn[] MediaTreeColumns { get; set; }
        ItemTreeColumn[] PublishTreeColumns { get; set; }
        IUser User { get; set; }

        event EventHandler<IUser>? UserChanged;

        void Serialise();
    }
}
