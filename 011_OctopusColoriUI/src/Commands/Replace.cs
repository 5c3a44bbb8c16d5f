/*
 * Lets the user pick a file that replaces a clip's media, or locate one named file when a filename
 * is given. A file picker opens in the clip's current folder, and a chosen file is passed to a
 * Replace action labelled "Replace" or "Locate" by mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.UI.Panels;

namespace Octopus.Colori.UI.Commands;

public class Replace : AsyncCommand, ICommand
{
    private IActions Actions { get; }
	private ProjectWindow ProjectWindow { get; }
	
	private ILicense License { get; }
	
	private string? Filename { get; }

	public Replace(ProjectWindow projectWindow, ILicense license, IActions actions, string? filename = null)
	{
		this.License = license;
		this.ProjectWindow = projectWindow;
		this.Actions = actions;
		this.Filename = filename;
	}

	public bool CanExecute(object? parameter)
	{
		return parameter is IClip;
	}

	public event EventHandler? CanExecuteChanged;

	protected override async Task ExecuteAsync(object? parameter)
	{
		if (parameter is not IClip clip)
			return;

		IReadOnlyList<FilePickerFileType> filters;
		// Without a filename the filters come from the license's supported formats. With one, the
		// filter matches only that exact name: "A001.mov" gives a filter named "A001" with pattern
		// "A001.mov" and the title "Locate A001.mov".
		if (string.IsNullOrEmpty(this.Filename))
			filters = FilePicker.FormatFileTypes(this.License.SupportedFormats);
		else
			filters = new List<FilePickerFileType>() { 
				new FilePickerFileType(Path.GetFileNameWithoutExtension(this.Filename)) { 
					Patterns = new List<string>() { this.Filename } }
			};
		
		var clipPath = clip.DiskPath;
		// The parent folder of the clip's DiskPath becomes the suggested start location; an empty
		// path leaves it null.
		var parentDir = string.IsNullOrEmpty(clipPath) ? null : Directory
			.GetParent(clipPath)?.FullName;
			
			
		var startLocation = string.IsNullOrEmpty(parentDir) ? null :
            this.ProjectWindow.StorageProvider.TryGetFolderFromPathAsync(parentDir).Result;
		
		var options = new FilePickerOpenOptions
		{
			Title = string.IsNullOrEmpty(this.Filename) ? "Select replacement clip" : $"Locate {this.Filename}",
			AllowMultiple = false,
			FileTypeFilter = filters,
			SuggestedStartLocation = startLocation
		};
		
		var files = await this.ProjectWindow.StorageProvider.OpenFilePickerAsync(options);
		// Only a single picked file dispatches the action; a cancelled picker returns none and
		// nothing happens.
		if (files.Count == 1)
			this.Actions.Do(new Core.Actions.Replace(License, clip, files[0].Path, string.IsNullOrEmpty(this.Filename) ? "Replace" : "Locate"));

	}
}
