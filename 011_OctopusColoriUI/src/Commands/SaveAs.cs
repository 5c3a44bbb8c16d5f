/*
 * Asks the user for a project file location and saves the open project there. The suggested name
 * comes from the current file name or the project name, and the picker is limited to the project
 * file extension. OnSaved or OnFailed reports the outcome, and a cancelled dialog counts as a
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Project;
using Octopus.Colori.UI.Windows;
    
namespace Octopus.Colori.UI.Commands;

public class SaveAs : AsyncCommand, ICommand
{
    private ProjectWindow ProjectWindow { get; set; }
	
	private ILicense License { get; set; }
	
	private Action? OnSaved { get; set; }
	
	private Action? OnFailed { get; set; }
	
    public SaveAs(ProjectWindow projectWindow, ILicense license, Action? onSaved = null, Action? onFailed = null)
	{
	    this.ProjectWindow = projectWindow;
		this.License = license;
		this.OnSaved = onSaved;
		this.OnFailed = onFailed;
		
		this.ProjectWindow.ProjectOpened += e => this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
	}
	
    public bool CanExecute(object? parameter)
    {
        return this.ProjectWindow.Project is not null;
    }

    public event EventHandler? CanExecuteChanged;

    protected override async Task ExecuteAsync(object? parameter)
    {
		// Read before the try so the catch can name a path. It starts as the current path and is
		// replaced by the picked path before saving, so a failed save reports where it was going.
		var diskPath = this.ProjectWindow.Project?.DiskPath;
		
		try
        {
            if (this.ProjectWindow.Project is null)
                return;
		
            var name = this.ProjectWindow.Project.Name;
            
			// A saved project suggests its current file stem, so a local path ending in shot01
			// plus the extension suggests "shot01"; an unsaved one uses Name.
			if (this.ProjectWindow.Project.DiskPath is not null) 
            	name = Path.GetFileNameWithoutExtension(this.ProjectWindow.Project.DiskPath.LocalPath);
			
			var options = new FilePickerSaveOptions
            {
                Title = "Save Project",
                ShowOverwritePrompt = true,
                SuggestedFileName = name,
                DefaultExtension = Core.Project.File.Extension,
                FileTypeChoices = new List<FilePickerFileType>
                {
                    new(Core.Project.File.ExtensionDescription)
                    {
                        Patterns = [$"*.{Core.Project.File.Extension}"]
                    }
                }
            };
            var file = await this.ProjectWindow.StorageProvider.SaveFilePickerAsync(options);
			
            if (file is not null)
            {
                diskPath = file.Path;
                // A separate variable goes by ref, so Save can change it without touching
                // diskPath.
                var savePath = file.Path;
                this.ProjectWindow.Project.Save(ref savePath, this.License.Correction.EffectCache);
                this.OnSaved?.Invoke();
            }
			else
            {
                // A null file means the dialog was cancelled; this is reported as a failure
                // without a popup.
                this.OnFailed?.Invoke();
            }
        }
		catch (Exception e)
        {
            this.OnFailed?.Invoke();
            var message = diskPath is null ? "Failed to save project." : $"Failed to save project to {diskPath}";
            this.ProjectWindow.ShowPopup($"{message}\n\n{e.Message}");
        }
    }
}
