// Stands in for DialogHost.Avalonia (written from the project's callers): shows one dialog at a time above its content.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace DialogHostAvalonia;

public class DialogOpenedEventArgs : EventArgs { }

/// <summary>
/// These arguments carry nothing in this stub, so a DialogClosing handler cannot cancel the close.
/// In DialogHost.Avalonia the closing arguments offer a Cancel.
/// </summary>
public class DialogClosingEventArgs : EventArgs { }

public static class DialogHostStyle
{
	/// <summary>Corner radius of the dialog card, set on the DialogHost.</summary>
	public static readonly AttachedProperty<CornerRadius> CornerRadiusProperty =
		AvaloniaProperty.RegisterAttached<Control, CornerRadius>("CornerRadius", typeof(DialogHostStyle));

	public static void SetCornerRadius(Control control, CornerRadius value) => control.SetValue(CornerRadiusProperty, value);
	public static CornerRadius GetCornerRadius(Control control) => control.GetValue(CornerRadiusProperty);
}

public class DialogHost : ContentControl
{
	static readonly List<DialogHost> Hosts = new();

	Border overlay = null!, card = null!;
	TaskCompletionSource<object?>? result;

	public bool CloseOnClickAway { get; set; }
	public bool IsOpen { get; private set; }
	public Control? DialogContent => card?.Child;

	public event EventHandler<DialogOpenedEventArgs>? DialogOpened;
	public event EventHandler<DialogClosingEventArgs>? DialogClosing;

	static DialogHost()
	{
		// Background is the dialog card's; the host's content is drawn under a dimmed overlay.
		BackgroundProperty.OverrideDefaultValue<DialogHost>(Brushes.White);
		TemplateProperty.OverrideDefaultValue<DialogHost>(new FuncControlTemplate<DialogHost>((host, _) =>
		{
			host.card = new Border
			{
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
				ClipToBounds = true,
				[~Border.BackgroundProperty] = new TemplateBinding(BackgroundProperty),
				[~Border.CornerRadiusProperty] = new TemplateBinding(DialogHostStyle.CornerRadiusProperty),
			};
			host.overlay = new Border { Background = new SolidColorBrush(Colors.Black, 0.5), IsVisible = host.IsOpen, Child = host.card };
			host.overlay.PointerPressed += (_, e) =>
			{
				if (host.CloseOnClickAway && host.IsOpen && ReferenceEquals(e.Source, host.overlay))
					host.Close(null);
			};
			return new Panel
			{
				Children =
				{
					new ContentPresenter { Name = "PART_ContentPresenter", [~ContentPresenter.ContentProperty] = new TemplateBinding(ContentProperty) },
					host.overlay,
				}
			};
		}));
	}

	/// <summary>Shows content in the DialogHost of the active window (else the last one loaded); completes with the value it is closed with.</summary>
	public static Task<object?> Show(Control content)
	{
		var host = Hosts.LastOrDefault(h => TopLevel.GetTopLevel(h) is Window { IsActive: true }) ?? Hosts.LastOrDefault()
			?? throw new InvalidOperationException("No DialogHost is loaded.");
		return host.Open(content);
	}

	Task<object?> Open(Control content)
	{
		if (IsOpen)
			throw new InvalidOperationException("DialogHost is already open.");
		ApplyTemplate();
		card.Child = content;
		IsOpen = overlay.IsVisible = true;
		result = new(TaskCreationOptions.RunContinuationsAsynchronously);
		DialogOpened?.Invoke(this, new());
		return result.Task;
	}

	public void Close(object? value)
	{
		if (!IsOpen)
			throw new InvalidOperationException("DialogHost is not open.");
		DialogClosing?.Invoke(this, new());
		IsOpen = overlay.IsVisible = false;
		card.Child = null;
		result!.SetResult(value);
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		Hosts.Add(this);
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);
		Hosts.Remove(this);
	}
}
