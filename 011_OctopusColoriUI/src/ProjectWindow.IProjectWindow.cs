using Octopus.Colori.UI.Windows;

namespace Octopus.Colori.UI
{
    public partial class ProjectWindow : Avalonia.Controls.Window, IProjectWindow
    {
    }
}
