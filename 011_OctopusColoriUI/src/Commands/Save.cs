/*
 * Saves the open project in place when it already has a DiskPath, and otherwise hands off to
 * SaveAs with the same callbacks. The command is enabled only while a project with unsaved changes
 * is open. It re-queries that after the project is changed, saved or opened.
 */
using System;
using System.Windows.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Project;
using Octopus.Colori.UI.Windows;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI.Commands;

public class Save : ICommand
{
	private ProjectWindow ProjectWindow { get; }
	
	private ILicense License { get; }
	
	private Action? OnSaved { get; }
	
	private Action? OnFailed { get; }
	
	public Save(ProjectWindow projectWindow, ILicense license, Action? onSaved = null, Action? onFailed = null)
	{
	    this.ProjectWindow = projectWindow;
		this.License = license;
		this.OnSaved = onSaved;
		this.OnFailed = onFailed;
		
		this.ProjectWindow.ProjectChanged += e => this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		this.ProjectWindow.ProjectSaved += e => this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		this.ProjectWindow.ProjectOpened += e => this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
	}
	
    public bool CanExecute(object? parameter)
    {
        return this.ProjectWindow.Project is not null && this.ProjectWindow.Project.HasUnsavedChanges;
    }

    public event EventHandler? CanExecuteChanged;

    public void Execute(object? parameter)
    {
		if (this.ProjectWindow.Project is null)
			return;
		
		// We already have a project with a DiskPath, so replace it silently
		if (this.ProjectWindow.Project.DiskPath is not null)
		{
			try
            {
				var diskPath = this.ProjectWindow.Project.DiskPath;
				// diskPath is a local copy because Save takes the path by ref.
				this.ProjectWindow.Project.Save(ref diskPath, this.License.Correction.EffectCache);
                this.OnSaved?.Invoke();
            }
			catch (Exception e)
            {
                // OnFailed runs before the popup, which names the path and the exception message.
                this.OnFailed?.Invoke();
                this.ProjectWindow
                    .ShowPopup($"Failed to save project to {this.ProjectWindow.Project.DiskPath}\n\n{e.Message}");
            }
		}
		else
		{
			// The project hasn't a DiskPath so just pop the save as dialog
			var saveCommand = new SaveAs(this.ProjectWindow, License, OnSaved, OnFailed);
			// SaveAs receives OnSaved and OnFailed, so the caller's callbacks also run when the
			// dialog route is taken.
			saveCommand.Execute(parameter);
		}
	}
}
