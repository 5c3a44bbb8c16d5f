// Stands in for AvaloniaDialogs (written from the project's callers): dialogs shown in the window's DialogHost.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using DialogHostAvalonia;

namespace AvaloniaDialogs.Views;

public class BaseDialog : UserControl
{
	/// <summary>Opens the dialog in the DialogHost of the active window; completes when it closes.</summary>
	public Task ShowAsync() => DialogHost.Show(this);

	/// <summary>Closes the dialog with no result; throws InvalidOperationException when it is not open.</summary>
	public void Close() => CloseWith(null);

	protected void CloseWith(object? value) =>
		(this.FindAncestorOfType<DialogHost>() ?? throw new InvalidOperationException("The dialog is not open.")).Close(value);
}

public class BaseDialog<T> : BaseDialog
{
	/// <summary>Completes with the value given to Close(T), or default when closed otherwise (click away).</summary>
	public new async Task<T?> ShowAsync() => await DialogHost.Show(this) is T value ? value : default;

	public void Close(T value) => CloseWith(value);

	/// <summary>Builds the message above a row of buttons, each closing with its value, all named for FindControl.</summary>
	protected Button[] Build(string columns, params (string Name, string Text, T Value)[] buttons)
	{
		var scope = new NameScope();
		NameScope.SetNameScope(this, scope);
		Width = 300;

		var grid = new Grid { Name = "PART_GridButtons", ColumnDefinitions = new ColumnDefinitions(columns) };
		var message = new TextBlock { Name = "DialogMessage", Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap };
		DockPanel.SetDock(grid, Dock.Bottom);
		scope.Register(grid.Name, grid);
		scope.Register(message.Name, message);

		var made = new Button[buttons.Length];
		for (var i = 0; i < buttons.Length; i++)
		{
			var (name, text, value) = buttons[i];
			var button = made[i] = new Button
			{
				Name = name, Content = text, Margin = new Thickness(8),
				HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
			};
			button.Click += (_, _) => Close(value);
			grid.Children.Add(button);
			scope.Register(name, button);
		}
		Content = new DockPanel { Children = { grid, message } };
		return made;
	}
}

public class TwofoldDialog : BaseDialog<bool?>
{
	readonly Button positive, negative;

	public TwofoldDialog()
	{
		var b = Build("*,*", ("PositiveButton", "OK", true), ("NegativeButton", "Cancel", false));
		(positive, negative) = (b[0], b[1]);
		Grid.SetColumn(negative, 1);
	}

	public string? PositiveText { get => positive.Content as string; set => positive.Content = value; }
	public string? NegativeText { get => negative.Content as string; set => negative.Content = value; }
}

public class ThreefoldDialog : BaseDialog<ThreefoldDialog.ButtonType?>
{
	public enum ButtonType { Positive, Negative, Neutral }

	readonly Button positive, negative, neutral;

	public ThreefoldDialog()
	{
		var b = Build("Auto,*,Auto,Auto", ("PositiveButton", "Yes", ButtonType.Positive), ("NegativeButton", "No", ButtonType.Negative), ("NeutralButton", "Cancel", ButtonType.Neutral));
		(positive, negative, neutral) = (b[0], b[1], b[2]);
		Grid.SetColumn(negative, 2);
		Grid.SetColumn(neutral, 3);
	}

	public string? PositiveText { get => positive.Content as string; set => positive.Content = value; }
	public string? NegativeText { get => negative.Content as string; set => negative.Content = value; }
	public string? NeutralText { get => neutral.Content as string; set => neutral.Content = value; }
}
