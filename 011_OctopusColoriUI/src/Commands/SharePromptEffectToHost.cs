/*
 * Shares a prompt effect to an external host after the user confirms in a yes/no popup, then shows
 * the host's follow-up instructions if it has any. It is enabled under the same rule as the
 * community share: a Source and a non-empty Prompt.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;
using Octopus.Colori.Core;
using OpenTK.Mathematics;
using Octopus.Colori.Correction;
using Octopus.Colori.Core.Share;

namespace Octopus.Colori.UI.Commands;

public class SharePromptEffectToHost : AsyncCommand, ICommand
{
	private ProjectWindow ProjectWindow { get; set; }
	
	private IExternalHost Host { get; }
	
    public SharePromptEffectToHost(ProjectWindow window, IExternalHost host)
    {
        this.ProjectWindow = window;
		this.Host = host;
    }
	
	public bool CanExecute(object? parameter)
    {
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
            return;

        try
        {
            // Declining the popup does nothing. Any exception from the popup, the share or the
            // instructions is traced and shown to the user with its message.
            if (await this.ProjectWindow.ShowYesNoPopup("Share", "Cancel", $"Share {effect.Name} to {this.Host.ShortLabel}?", $"Share to " + this.Host.Label))
            {
                this.Host.Share(App.Instance, effect);
                if (this.Host.PostShareInstructions != null)
				{
					this.ProjectWindow.ShowPopup(this.Host.PostShareInstructions, $"In {this.Host.Label}...", 350);
				}
            } 
        }
        catch (Exception e)
        {
            Trace.WriteLine($"Error sharing effect to external host: {e}");
            this.ProjectWindow.ShowPopup($"Unable to share effect.\n\n{e.Message}", "Error");
        }
    }
    
    
}
