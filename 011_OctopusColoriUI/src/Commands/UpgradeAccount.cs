/*
 * Async command that asks a user for the upgrade-account page URI and opens it with the project
 * window's launcher, showing popups on failure.
 */
using System.Windows.Input;
using Octopus.Colori.Core;

namespace Octopus.Colori.UI.Commands;

public class UpgradeAccount : AsyncCommand, ICommand
{
    public event EventHandler? CanExecuteChanged;
    
    private ProjectWindow ProjectWindow { get; }
    
    public UpgradeAccount(ProjectWindow projectWindow)
    {
        this.ProjectWindow = projectWindow;
    }

    public bool CanExecute(object? parameter)
    {
        return true;
    }

    protected override async Task ExecuteAsync(object? parameter)
    {
        // A parameter that is not an Authentication.User does nothing.
        if (parameter is Authentication.User user)
        {
            var result = await user.GetUpgradeAccountPage();
            // NotAuthenticated shows the not-signed-in popup, then logs the user out through the
            // app's authenticator.
            if (result.Error == Core.Error.NotAuthenticated)
            {
                this.ProjectWindow.ShowNotSignedInPopup();
                await user.Logout(App.Instance, App.Instance.Authenticator);
            }
            else if (result.Error.IsError() || result.Value == null || !await this.ProjectWindow.Launcher.LaunchUriAsync(result.Value))
            {
                // Reached on any other error, a null URI, or a launch returning false; because ||
                // short-circuits, LaunchUriAsync runs only after both earlier checks pass.
                this.ProjectWindow.ShowPopup("Unable to open the upgrade account page. Please try again later.", "Error");
            }
        }
    }
}
