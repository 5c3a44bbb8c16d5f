using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;

namespace Octopus.Colori.UI;

public partial class ProjectWindow : Window
{
    /// <summary>
    /// Each command is registered as a styled property so it can be bound or styled like any
    /// Avalonia property. No default value is given, so each one reads null until something assigns
    /// it.
    /// </summary>
    public static readonly StyledProperty<ICommand> NewProjectCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(NewProjectCommand));
    /// <summary>
    /// nameof ties each registered name to its wrapper property. A binding that uses a name that no
    /// longer matches stops resolving.
    /// </summary>
    public static readonly StyledProperty<ICommand> OpenCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(OpenCommand));
    public static readonly StyledProperty<ICommand> ClearRecentProjectsCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(ClearRecentProjectsCommand));
    public static readonly StyledProperty<ICommand> SaveCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(SaveCommand));
    public static readonly StyledProperty<ICommand> SaveAsCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(SaveAsCommand));
    public static readonly StyledProperty<ICommand> ImportCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(ImportCommand));
    public static readonly StyledProperty<ICommand> ClearRecentImportsCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(ClearRecentImportsCommand));
    public static readonly StyledProperty<ICommand> CheckForUpdatesCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(CheckForUpdatesCommand));
    /// <summary>
    /// These are registered without inheritance, so child controls of the window do not pick up
    /// these values.
    /// </summary>
    public static readonly StyledProperty<ICommand> ExitCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(ExitCommand));
    public static readonly StyledProperty<ICommand> UndoCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(UndoCommand));
    public static readonly StyledProperty<ICommand> RedoCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(RedoCommand));
    public static readonly StyledProperty<ICommand> RemoveCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(RemoveCommand));
    public static readonly StyledProperty<ICommand> SelectAllCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(SelectAllCommand));
    public static readonly StyledProperty<ICommand> ResetLayoutCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(ResetLayoutCommand));
    /// <summary>
    /// Styled property values resolve by priority, so a value set directly on the window overrides
    /// one supplied by a style.
    /// </summary>
    public static readonly StyledProperty<ICommand> ToggleFullscreenCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(ToggleFullscreenCommand));
    public static readonly StyledProperty<ICommand> ChangeThemeCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(ChangeThemeCommand));
    public static readonly StyledProperty<ICommand> LaunchBrowserCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(LaunchBrowserCommand));
    public static readonly StyledProperty<ICommand> HelpCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(HelpCommand));
    public static readonly StyledProperty<ICommand> PublishCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(PublishCommand));
    public static readonly StyledProperty<ICommand> AbortPublishCommandProperty = AvaloniaProperty.Register<ProjectWindow, ICommand>(nameof(AbortPublishCommand));
    
    /// <summary>
    /// Gets or sets the new project command.
    /// </summary>
    /// <value>
    /// The new project command.
    /// </value>
    public ICommand NewProjectCommand
    {
        // Bindings and styles go through the property system rather than this wrapper. Each getter
        // and setter must stay a plain GetValue or SetValue call, because logic added here would
        // be skipped.
        get => GetValue(NewProjectCommandProperty);
        // SetValue raises the property-changed notification that bound controls rely on to pick up
        // a new command.
        set => SetValue(NewProjectCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the open command.
    /// </summary>
    /// <value>
    /// The open command.
    /// </value>
    public ICommand OpenCommand
    {
        get => GetValue(OpenCommandProperty);
        set => SetValue(OpenCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the clear recent projects command.
    /// </summary>
    /// <value>
    /// The clear recent projects command.
    /// </value>
    public ICommand ClearRecentProjectsCommand
    {
        get => GetValue(ClearRecentProjectsCommandProperty);
        set => SetValue(ClearRecentProjectsCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the save command.
    /// </summary>
    /// <value>
    /// The save command.
    /// </value>
    public ICommand SaveCommand
    {
        get => GetValue(SaveCommandProperty);
        set => SetValue(SaveCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the save as command.
    /// </summary>
    /// <value>
    /// The save as command.
    /// </value>
    public ICommand SaveAsCommand
    {
        get => GetValue(SaveAsCommandProperty);
        set => SetValue(SaveAsCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the import command.
    /// </summary>
    /// <value>
    /// The import command.
    /// </value>
    public ICommand ImportCommand
    {
        get => GetValue(ImportCommandProperty);
        set => SetValue(ImportCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the clear recent imports command.
    /// </summary>
    /// <value>
    /// The clear recent imports command.
    /// </value>
    public ICommand ClearRecentImportsCommand
    {
        get => GetValue(ClearRecentImportsCommandProperty);
        set => SetValue(ClearRecentImportsCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the check for updates command.
    /// </summary>
    /// <value>
    /// The check for updates command.
    /// </value>
    public ICommand CheckForUpdatesCommand
    {
        get => GetValue(CheckForUpdatesCommandProperty);
        set => SetValue(CheckForUpdatesCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the exit command.
    /// </summary>
    /// <value>
    /// The exit command.
    /// </value>
    public ICommand ExitCommand
    {
        get => GetValue(ExitCommandProperty);
        set => SetValue(ExitCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the undo command.
    /// </summary>
    /// <value>
    /// The undo command.
    /// </value>
    public ICommand UndoCommand
    {
        get => GetValue(UndoCommandProperty);
        set => SetValue(UndoCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the redo command.
    /// </summary>
    /// <value>
    /// The redo command.
    /// </value>
    public ICommand RedoCommand
    {
        get => GetValue(RedoCommandProperty);
        set => SetValue(RedoCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the remove command.
    /// </summary>
    /// <value>
    /// The remove command.
    /// </value>
    public ICommand RemoveCommand
    {
        get => GetValue(RemoveCommandProperty);
        set => SetValue(RemoveCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the select all command.
    /// </summary>
    /// <value>
    /// The select all command.
    /// </value>
    public ICommand SelectAllCommand
    {
        get => GetValue(SelectAllCommandProperty);
        set => SetValue(SelectAllCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the reset layout command.
    /// </summary>
    /// <value>
    /// The reset layout command.
    /// </value>
    public ICommand ResetLayoutCommand
    {
        get => GetValue(ResetLayoutCommandProperty);
        set => SetValue(ResetLayoutCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the toggle fullscreen command.
    /// </summary>
    /// <value>
    /// The toggle fullscreen command.
    /// </value>
    public ICommand ToggleFullscreenCommand
    {
        get => GetValue(ToggleFullscreenCommandProperty);
        set => SetValue(ToggleFullscreenCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the change theme command.
    /// </summary>
    /// <value>
    /// The change theme command.
    /// </value>
    public ICommand ChangeThemeCommand
    {
        get => GetValue(ChangeThemeCommandProperty);
        set => SetValue(ChangeThemeCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the launch browser command.
    /// </summary>
    /// <value>
    /// The launch browser command.
    /// </value>
    public ICommand LaunchBrowserCommand
    {
        get => GetValue(LaunchBrowserCommandProperty);
        set => SetValue(LaunchBrowserCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the help command.
    /// </summary>
    /// <value>
    /// The help command.
    /// </value>
    public ICommand HelpCommand
    {
        get => GetValue(HelpCommandProperty);
        set => SetValue(HelpCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the publish command.
    /// </summary>
    /// <value>
    /// The publish command.
    /// </value>
    public ICommand PublishCommand
    {
        get => GetValue(PublishCommandProperty);
        set => SetValue(PublishCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the abort publish command.
    /// </summary>
    /// <value>
    /// The abort publish command.
    /// </value>
    public ICommand AbortPublishCommand
    {
        get => GetValue(AbortPublishCommandProperty);
        set => SetValue(AbortPublishCommandProperty, value);
    }
}
