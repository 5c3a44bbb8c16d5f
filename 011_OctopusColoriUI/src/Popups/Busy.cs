/*
 * Shows a fixed-width modal with a title and caption above an optional progress bar and Cancel
 * button. Setting Title or Caption to a different value rebuilds the text, and Cancel runs the
 * callback before closing the dialog.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

using AvaloniaDialogs.Views;

using Octopus.Colori.UI.Commands;
using Octopus.Colori.UI.Windows;

namespace Octopus.Colori.UI.Popups
{
	public class Busy : BaseDialog
	{
		/// <summary>
		/// Stays null when showProgress is false.
		/// </summary>
		public Progress Progress { get; }

		private string? caption;
		public string? Caption
		{
			get => this.caption;
			set
			{
				if (this.caption != value)
				{
					this.caption = value;
					this.OnTextChanged();
				}
			}
		}

		private string? title;
		public string? Title
		{
			get => this.title;
			set
			{
				if (this.title != value)
				{
					this.title = value;
					this.OnTextChanged();
				}
			}
		}

		private Action? OnCancel { get; }

		private TextBlock Text { get; }

		public Busy(IProjectWindow projectWindow, Action? onCancel = null, bool showProgress = true)
		{
			this.OnCancel = onCancel;
			this.DataContext = this;
			this.Width = 400;

			var stack = new StackPanel { Margin = new Thickness(10), Spacing = 10 };
			this.Content = stack;

			this.Text = new TextBlock { FontFamily = new FontFamily(App.Instance.Theme.DefaultFont) };
			stack.Children.Add(this.Text);

			// The bottom row is built only when it holds something. LastChildFill follows
			// showProgress: the bar, added last, stretches, while a lone Cancel button keeps its
			// natural width.
			if (showProgress || onCancel != null)
			{
				var panel = new DockPanel { LastChildFill = showProgress };
				stack.Children.Add(panel);

				if (onCancel != null)
				{
					var cancel = new Button
					{
						Content = "Cancel",
						Margin = new Thickness(20, 0, 0, 0),
						Command = new Lambda(() => { OnCancel?.Invoke(); Close(); }),
					};
					panel.Children.Add(cancel);
					DockPanel.SetDock(cancel, Dock.Right);
				}

				if (showProgress)
				{
					this.Progress = new Progress { Percent = 0, Height = 6, CornerRadius = 3, VerticalAlignment = VerticalAlignment.Center };
					panel.Children.Add(this.Progress);
					DockPanel.SetDock(this.Progress, Dock.Left);
				}
			}
		}

		private void OnTextChanged()
		{
			// Rebuilds from scratch: Title as a large run, two line breaks only when both texts
			// are set, then Caption. With both null, the text block ends up empty.
			this.Text.Inlines?.Clear();

			if (this.Title != null)
			{
				this.Text.Inlines?.Add(new Run(this.Title) { FontWeight = FontWeight.DemiBold, FontSize = 18 });

				if (this.Caption != null)
				{
					this.Text.Inlines?.Add(new LineBreak());
					this.Text.Inlines?.Add(new LineBreak());
				}
			}

			if (this.Caption != null)
				this.Text.Inlines?.Add(new Run(this.Caption) { Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(), FontSize = 13.5 });
		}
	}
}
