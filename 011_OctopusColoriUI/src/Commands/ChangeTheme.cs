/*
 * Switches the application theme from a string parameter and records the chosen preset in the
 * session.
 */
using Octopus.Colori.UI.Theme;
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands
{
    public class ChangeTheme :
        ICommand
    {
        private ProjectWindow Window { get; set; }

        public ChangeTheme(ProjectWindow window)
        {
            this.Window = window;
        }

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        public void Execute(object? parameter)
        {
            // Only "light", "dark" and "auto" are accepted; anything else, including null or a
            // non-string, throws ArgumentException.
            var theme = (parameter as string) switch
            {
                "light" => Theme.Preset.Light,
                "dark" => Theme.Preset.Dark,
                "auto" => Theme.Preset.Auto,
                _ => throw new ArgumentException("Invalid theme parameter"),
            };

            // The preset is resolved against the window's platform settings for display, while the
            // session stores the preset itself rather than the resolved instance.
            App.Instance.Theme = theme.Instance(this.Window.PlatformSettings);
            App.Instance.Session.Theme = theme;
        }

        public event EventHandler? CanExecuteChanged;
    }
}
