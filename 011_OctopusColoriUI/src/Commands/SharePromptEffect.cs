/*
 * Uploads a prompt effect as a community effect for a signed-in user and opens the returned link
 * in a browser. A busy popup with a cancel button is shown during the upload and receives
 * progress. Cancelling ends the command quietly, and the popup closes on every path through the
 * upload. A not-authenticated result logs the user out, and a session without a User leads to a
 * sign-in popup instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Colori.Authentication;
using System.Windows.Input;
using Octopus.Colori.Core;
using Octopus.Colori.Server.Api;
using OpenTK.Mathematics;
using Octopus.Colori.Correction;

namespace Octopus.Colori.UI.Commands;

public class SharePromptEffect : AsyncCommand, ICommand
{
	private IAppSession Session { get; }
	private Windows.IProjectWindow ProjectWindow { get; }
	private Correction.Effects.Library.ControlValueSerialization ControlValueSerialization { get; }
	
    public SharePromptEffect(Windows.IProjectWindow window, IAppSession session, Correction.Effects.Library.ControlValueSerialization controlValueSerialization)
    {
	    this.Session = session;
        this.ProjectWindow = window;
		this.ControlValueSerialization = controlValueSerialization;
		
		
		this.Session.UserChanged += (s, e) => this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
	
	public bool CanExecute(object? parameter)
    {
		// Enabled only for a PromptEffect with a Source and a non-empty Prompt; sign-in is checked
		// at run time rather than here.
		if (parameter is PromptEffect effect)
		{
			if (effect.Source != null)
			{
				return !string.IsNullOrEmpty(effect.Prompt);
			}
		}
        
		return false;
    }

    public event EventHandler? CanExecuteChanged;

    protected override async Task ExecuteAsync(object? parameter)
    {
        if (parameter is not PromptEffect effect)
        {
            return;
        }

        var user = this.Session.User;
        if (user is User signedInUser)
        {
            using var cancellationSource = new CancellationTokenSource();
            
            // The popup's cancel callback cancels the token given to the upload.
            this.ProjectWindow.ShowBusyPopup(null, "Please wait...", () => cancellationSource.Cancel());
            Result<Uri?> response;
            
            try
            {
                void OnProgress(Core.Progress progress)
                {
                    // Progress without a percent, or a busy popup without a progress display, is
                    // ignored.
                    if (this.ProjectWindow.BusyPopup?.Progress is not null)
                    {
                        if (progress.Percent != null)
                            this.ProjectWindow.BusyPopup.Progress.Percent = (float)progress.Percent!;
                    }
                }
                
                response = await signedInUser.CreateCommunityEffect(App.Instance, effect, this.ControlValueSerialization, OnProgress, cancellationSource.Token);
            }
            catch (OperationCanceledException)
            {
                // A cancelled upload shows no error, and finally still closes the busy popup.
                return;
            }
            finally
            {
                this.ProjectWindow.CloseBusyPopup();
            }
            
            
            if (response.Error == Error.NotAuthenticated)
            {
                this.ProjectWindow.ShowNotSignedInPopup();
                await signedInUser.Logout(App.Instance, App.Instance.Authenticator);
                return;
            }
            
            // A result without an error but with no URI, or a browser that fails to open, is
            // treated as an error as well.
            var isError = response.Error.IsError() || response.Value is null;
            if (!isError)
                isError = !await this.ProjectWindow.OpenBrowserAsync(response.Value);

            if (isError)
                this.ProjectWindow.ShowPopup("Unable to share community effect. Please try again later.", "Error");
        }
        else
        {
            this.ProjectWindow.ShowLoginPopup("Sign in to share to the community.", "Cancel");
        }
    }
}
