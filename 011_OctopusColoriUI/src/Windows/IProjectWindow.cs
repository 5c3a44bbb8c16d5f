using System;
using System.Windows.Input;
using Avalonia;
using OpenTK.Mathematics;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.UI.Popups;

namespace Octopus.Colori.UI.Windows;

/// <summary>
/// Where the colour picker reads its colour: the monitor as shown, or the frame before correction.
/// </summary>
public enum ColorPickerSource
{
	Monitor,
	MonitorUncorrected,
}

/// <summary>
/// The project window as the panels, commands and popups see it.
/// </summary>
public interface IProjectWindow
{
	/// <summary>
	/// Every project event passes the project file it concerns.
	/// </summary>
	delegate void ProjectEventHandler(Core.Project.File project);

	event ProjectEventHandler? ProjectOpened;
	event ProjectEventHandler? ProjectClosed;
	event ProjectEventHandler? ProjectChanged;
	event ProjectEventHandler? ProjectSaved;
	event EventHandler<GPU.Render.IContext>? RenderContextCreated;
	event EventHandler<GPU.Render.IContext>? RenderContextDestroyed;
	event EventHandler<bool>? FullscreenChanged;
	event EventHandler<Rect>? InterfaceBoundsChanged;

	ICommand NewProjectCommand { get; }
	ICommand OpenCommand { get; }
	ICommand ClearRecentProjectsCommand { get; }
	ICommand SaveCommand { get; }
	ICommand SaveAsCommand { get; }
	ICommand ImportCommand { get; }
	ICommand ClearRecentImportsCommand { get; }
	ICommand CheckForUpdatesCommand { get; }
	ICommand ExitCommand { get; }
	ICommand UndoCommand { get; }
	ICommand RedoCommand { get; }
	ICommand RemoveCommand { get; }
	ICommand SelectAllCommand { get; }
	ICommand ResetLayoutCommand { get; }
	ICommand ToggleFullscreenCommand { get; }
	ICommand ChangeThemeCommand { get; }
	ICommand ChangeZoomModeCommand { get; }
	ICommand ChangeZoomLevelCommand { get; }
	ICommand LaunchBrowserCommand { get; }
	ICommand HelpCommand { get; }
	ICommand PublishCommand { get; }
	ICommand AbortPublishCommand { get; }

	IActions Actions { get; }
	/// <summary>
	/// Nullable: code that reads it must handle the null case.
	/// </summary>
	Core.Project.File? Project { get; }
	GPU.Render.IContext RenderContext { get; }
	Audio.IContext AudioContext { get; }
	Core.Playback.IMonitor Monitor { get; }
	IGlassCapture GlassCapture { get; }
	Core.Publish.IPublisher Publisher { get; }
	bool Fullscreen { get; set; }
	Size ClientSizeWithoutTitleBar { get; }
	/// <summary>
	/// Nullable; readers must check before use.
	/// </summary>
	Busy? BusyPopup { get; }

	/// <summary>
	/// The picked colour arrives as a nullable Color4, so onColorPicked must handle null;
	/// onDisarmed is a separate callback.
	/// </summary>
	void ArmColorPicker(ColorPickerSource colorPickerTarget, Action<Color4?> onColorPicked, Action onDisarmed);
	bool CheckMediaForImport(IList<Uri> paths);
	void NewProject(string? name = null);
	void TryOpen(Uri path);
	Task<bool> OpenBrowserAsync(Uri uri);
	void ShowPopup(string text, string title = null, double? width = null);
	/// <summary>
	/// Awaiting the task gives the answer as a bool; every argument after text is optional.
	/// </summary>
	Task<bool> ShowYesNoPopup(string positiveCaption, string negativeCaption, string text, string title = null, bool closeOnClickAway = false, double? width = null, Color4? positiveButtonText = null, Color4? positiveButtonBackground = null);
	void ShowBusyPopup(string caption, string title = null, Action onCancel = null);
	void CloseBusyPopup();
	void ShowLoginPopup(string message = null, string cancelCaption = null);
	void ShowNotSignedInPopup();
	/// <summary>
	/// Takes the request as a Task, so the caller can show the popup without awaiting the service
	/// information first.
	/// </summary>
	void ShowAboutPopup(Task<Server.Api.InformationResponse> serviceInformation);
	void ResetInterfaceLayout();
}
