/*
 * A bordered host that can swap its loaded child for a centred hint text and back. On load it
 * remembers its child. ShowHowTo replaces the child with the hint and renders one bracketed
 * segment as a clickable link. HideHowTo puts the remembered child back. Changes to opacity and
 * render transform animate with the theme's panel duration and easing, and the border starts
 * scaled to zero.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using DropShadowEffect = Avalonia.Media.DropShadowEffect;

namespace Octopus.Colori.UI.Panels;

public class PanelContents : Border
{
	private TextBlock HowTo { get; } = new TextBlock()
	{
		HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
		VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
		TextWrapping = TextWrapping.Wrap,
		FontSize = 12f,
		Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
		Effect = new DropShadowEffect
		{
			Color = App.Instance.Theme.StrongTextColor.ToAvaloniaColor(),
			BlurRadius = 48,
			OffsetX = 0,
			OffsetY = 0,
			Opacity = 0.45,
		},
	};

	private Control? Content { get; set; }

	public PanelContents()
	{
		{
			// Theme changes recolour this captured effect, which is the same instance HowTo keeps
			// using.
			var dropShadow = HowTo.Effect as DropShadowEffect;
			App.Instance.ThemeChanged += (s, theme) => dropShadow!.Color = theme.StrongTextColor.ToAvaloniaColor();
		}
		App.Instance.ThemeChanged += (s, theme) => HowTo.Foreground = theme.DefaultTextColor.ToAvaloniaBrush();
		// Starts invisible by scale, so a later scale change animates outward from the centre
		// through the RenderTransform transition.
		RenderTransform = TransformOperations.Parse("scale(0)");
		RenderTransformOrigin = RelativePoint.Center;

		var padding = App.Instance.Theme.PanelContentPadding;
		// The theme padding is a four-component vector mapped to left, top, right and bottom.
		Padding = new Thickness(padding.X, padding.Y, padding.Z, padding.W);

		Transitions = new Transitions
		{
			new DoubleTransition
			{
				Property = OpacityProperty,
				Duration = App.Instance.Theme.PanelTransitionDuration,
				Easing = App.Instance.Theme.PanelTransitionEasing
			},
			new TransformOperationsTransition
			{
				Property = RenderTransformProperty,
				Duration = App.Instance.Theme.PanelTransitionDuration,
				Easing = App.Instance.Theme.PanelTransitionEasing
			},
		};
	}

	public void ShowHowTo(string text, Action? linkAction = null)
	{
		var (before, hyperText, after) = ParseHowTo(text);
		// With no link segment the whole original string is shown with its brackets, for example
		// "a [] b" or a string with an unclosed "[".
		if (string.IsNullOrEmpty(hyperText))
		{
			// Clearing the inlines removes runs left behind by an earlier linked hint.
			HowTo.Inlines?.Clear();
			HowTo.Text = text;
			Child = HowTo;
			return;
		}

		HowTo.Inlines?.Clear();

		if (!string.IsNullOrEmpty(before))
			HowTo.Inlines?.Add(new Run(before));

		// The link is a separate TextBlock hosted inline, so it can have its own cursor, colour
		// and pointer events.
		var hyperlink = new TextBlock
		{
			Text = hyperText,
			Cursor = new Cursor(StandardCursorType.Hand),
			Foreground = App.Instance.Theme.Hyperlink.ToAvaloniaBrush(),
			FontWeight = FontWeight.DemiBold,
			Margin = OperatingSystem.IsMacOS() ? new Thickness(0.75, 0, -0.25, -1) : new Thickness(0.25, 0, -0.25, 0),
		};

		hyperlink.PointerEntered += (s, e) => hyperlink.TextDecorations = TextDecorations.Underline;
		hyperlink.PointerExited += (s, e) => hyperlink.TextDecorations = null;
		// The action fires on pointer release; with no action the link still underlines on hover
		// but does nothing.
		hyperlink.PointerReleased += (_, _) => linkAction?.Invoke();

		HowTo.Inlines?.Add(new InlineUIContainer(hyperlink)
		{
			BaselineAlignment = Avalonia.Media.BaselineAlignment.TextBottom
		});

		if (!string.IsNullOrEmpty(after))
			HowTo.Inlines?.Add(new Run(after));

		Child = HowTo;
	}

	public void HideHowTo()
	{
		// Restores the child captured in OnLoaded; before load this is null, so the border becomes
		// empty.
		Child = Content;
	}

	protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
	{
		base.OnLoaded(e);
		// Remembers whatever child is set at load time; if ShowHowTo runs before load, HowTo
		// itself is remembered here.
		Content = Child;
	}

	/// <summary>
	/// Splits at the first '[' and the first ']' after it. For example, "Open [settings] now" gives
	/// "Open ", "settings" and " now". Later bracket pairs stay in the after part, and a missing
	/// bracket returns the whole input as the before part.
	/// </summary>
	private static (string before, string hyperText, string after) ParseHowTo(string? input)
	{
		if (string.IsNullOrEmpty(input))
			return (input ?? string.Empty, string.Empty, string.Empty);

		int bracketStart = input.IndexOf('[');
		if (bracketStart == -1)
			return (input, string.Empty, string.Empty);

		int bracketEnd = input.IndexOf(']', bracketStart + 1);
		if (bracketEnd == -1)
			return (input, string.Empty, string.Empty);

		string before = input.Substring(0, bracketStart);
		string hyperText = input.Substring(bracketStart + 1, bracketEnd - bracketStart - 1);
		string after = input.Substring(bracketEnd + 1);

		return (before, hyperText, after);
	}
}
