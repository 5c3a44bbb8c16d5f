/*
 * Lays out a horizontal row of panels at the bottom of a project window and lets the user drag the
 * row and resize its open panel, keeping it inside the client area and below any monitor toolbar.
 * Position is held only in Margin.Left and Margin.Bottom. The row's width is the sum of open
 * widths plus tile sizes for closed panels, and all panels share one height. BeginMove/Move and
 * BeginResize/Resize/EndResize record starting values and then apply pointer deltas to them. When
 * a panel opens the others close and sizes are refitted; window resizes also refit and keep the
 * row's relative horizontal position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Octopus.Colori.UI.Windows;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI.Panels;

public class PanelGroup : StackPanel
{
	public List<Panel> Panels { get; private set; }
	public Panel? ActivePanel { get; private set; }
	public bool Hidden { get; private set; }

	private bool canSelectAll;
	public bool CanSelectAll
	{
		get => canSelectAll;
		protected set
		{
			if (canSelectAll != value)
			{
				canSelectAll = value;
				// Raises the event only when the value actually changes.
				CanSelectAllChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
	public event EventHandler? CanSelectAllChanged;

	/// <summary>
	/// Pointer and margin at the start of a drag; Move measures its deltas from these, so BeginMove
	/// must come first.
	/// </summary>
	private Point PreMovePointerPosition { get; set; }
	private Thickness PreMoveMargin { get; set; }

	/// <summary>
	/// A non-null ResizePanel marks a resize in progress: FitToContainer then leaves the height
	/// alone and ResetLayout does nothing.
	/// </summary>
	private Panel? ResizePanel { get; set; }
	private ResizeEdge ResizeEdges { get; set; }
	private Point PreResizePointerPosition { get; set; }
	private Thickness PreResizeMargin { get; set; }
	private Size PreResizePanelSize { get; set; }

	/// <summary>
	/// Zero size when the top level is not an IProjectWindow; FitToContainer treats that as nothing
	/// to fit.
	/// </summary>
	private Size ContainerSize => (TopLevel.GetTopLevel(this) as IProjectWindow)?.ClientSizeWithoutTitleBar ?? default;

	private double TopPadding
	{
		get
		{
			// The lowest bottom edge among MonitorToolbar siblings, or 0 when there are none.
			var padding = this.GetVisualParent()?.GetVisualChildren().OfType<MonitorToolbar>().Select(t => t.Bounds.Bottom).DefaultIfEmpty(0).Max() ?? 0;
			// A non-positive or NaN value falls back to plain spacing.
			if (!(padding > 0))
				return Spacing;
			return padding + Spacing;
		}
	}

	/// <summary>
	/// The expected size is computed from panel state rather than from measured bounds. For
	/// example, one open panel 400 wide and two closed tiles of 48 with spacing 20 give 400 + 96 +
	/// 40 = 536.
	/// </summary>
	private Size TargetSize =>
		Panels.Count == 0 ? Bounds.Size :
		new Size(
			Panels.Sum(p => p.State == State.Open ? p.OpenWidth : App.Instance.Theme.PanelTileSize) + (Spacing * (Panels.Count - 1)),
			PanelHeight);

	public double PanelHeight { get; private set; }
	/// <summary>
	/// Uses the tallest panel minimum, so no panel is squeezed below its own minimum.
	/// </summary>
	private double MinPanelHeight => Panels.Count == 0 ? App.Instance.Theme.DefaultPanelGroupHeight : Panels.Max(p => p.MinOpenHeight);

	public PanelGroup()
	{
		Opacity = 0;
		PanelHeight = App.Instance.Theme.DefaultPanelGroupHeight;
		Height = PanelHeight;
		Spacing = 20;
		Margin = new Avalonia.Thickness(Spacing, Spacing, Spacing, Spacing);
		Orientation = Avalonia.Layout.Orientation.Horizontal;
		HorizontalAlignment = HorizontalAlignment.Center;
		VerticalAlignment = VerticalAlignment.Bottom;
		Panels = new List<Panel>();

		Transitions = new Transitions
		{
			new DoubleTransition
			{
				Property = OpacityProperty,
				Duration = App.Instance.Theme.DefaultTransitionDuration,
				Easing = App.Instance.Theme.DefaultTransitionEasing
			}
		};
	}

	public void Show()
	{
		if (!Hidden)
			return;

		Hidden = false;
		IsHitTestVisible = true;
		// Show also restores hit testing and fades each panel back in; repeated calls do nothing.
		foreach (var panel in Panels) panel.Opacity = 1;
	}

	public void Hide()
	{
		if (Hidden)
			return;

		Hidden = true;
		IsHitTestVisible = false;
		foreach (var panel in Panels) panel.Opacity = 0;
	}

	public void BeginMove(Point pointerPosition)
	{
		PreMovePointerPosition = pointerPosition;
		PreMoveMargin = Margin;
	}

	public void Move(Point pointerPosition)
	{
		// The bottom margin shrinks as the pointer moves down because the row is bottom-aligned;
		// for example, dragging 30 down lowers Margin.Bottom by 30 before constraints are applied.
		var delta = pointerPosition - PreMovePointerPosition;
		var margin = new Avalonia.Thickness(
			PreMoveMargin.Left + delta.X,
			PreMoveMargin.Top,
			PreMoveMargin.Right,
			PreMoveMargin.Bottom - delta.Y);

		ApplyMarginConstrained(margin);
	}

	public void BeginResize(Panel panel, ResizeEdge edges, Point pointerPosition)
	{
		ResizePanel = panel;
		ResizeEdges = edges;
		PreResizePointerPosition = pointerPosition;
		PreResizeMargin = Margin;
		// Records the panel's open width and the shared height, so Resize works from fixed start
		// values.
		PreResizePanelSize = new Size(panel.OpenWidth, PanelHeight);
	}

	public ResizeEdge ResizableEdges(Panel panel)
	{
		if (panel.State != State.Open)
			return ResizeEdge.None;

		var size = ContainerSize;
		var spacing = Spacing;
		var targetSize = TargetSize;
		// A half-pixel tolerance keeps rounding noise from offering edges that cannot actually
		// move.
		const double eps = 0.5;
		var canShrinkPanelWidth = panel.OpenWidth > panel.MinOpenWidth + eps;
		var canShrinkPanelHeight = PanelHeight > MinPanelHeight + eps;

		var edges = ResizeEdge.None;
		// An edge is offered when the panel can shrink toward it or the row has room to grow that
		// way. Left and bottom need a margin above spacing; right and top need space before the
		// container edge or the toolbar.
		if (canShrinkPanelWidth || Margin.Left > spacing + eps)
			edges |= ResizeEdge.Left;
		if (canShrinkPanelWidth || Margin.Left + targetSize.Width < size.Width - spacing - eps)
			edges |= ResizeEdge.Right;
		if (canShrinkPanelHeight || Margin.Bottom + PanelHeight < size.Height - TopPadding - eps)
			edges |= ResizeEdge.Top;
		if (canShrinkPanelHeight || Margin.Bottom > spacing + eps)
			edges |= ResizeEdge.Bottom;
		return edges;
	}

	private void SetPanelHeight(double height, bool animate)
	{
		if (PanelHeight == height)
			return;

		PanelHeight = height;
		Height = PanelHeight;

		// Every panel takes on the shared height.
		foreach (var p in Panels)
			p.ApplyOpenHeight(animate);
	}

	public void Resize(Point pointerPosition)
	{
		if (ResizePanel is null)
			return;

		var delta = pointerPosition - PreResizePointerPosition;
		var containerSize = ContainerSize;
		var padding = Spacing;

		var targetSize = TargetSize;
		// The width of everything except the resized panel, meaning the other panels plus spacing.
		var widthAdjustment = targetSize.Width - ResizePanel.OpenWidth;
		// Start with the current/original sizes
		var panelWidth = PreResizePanelSize.Width;
		var panelHeight = PreResizePanelSize.Height;
		var marginLeft = PreResizeMargin.Left;
		var marginBottom = PreResizeMargin.Bottom;

		// Only one horizontal edge applies, and Right wins if both flags are set; the same holds
		// for Top over Bottom.
		if (ResizeEdges.HasFlag(ResizeEdge.Right))
		{
			// Dragging the right edge grows the panel while the left margin stays fixed, up to the
			// container width minus padding and the other panels.
			var maxWidth = containerSize.Width - padding - PreResizeMargin.Left - widthAdjustment;
			panelWidth = Clamp(panelWidth + delta.X, ResizePanel.MinOpenWidth, maxWidth);
		}
		else if (ResizeEdges.HasFlag(ResizeEdge.Left))
		{
			// Dragging the left edge keeps the row's original right edge fixed. For example,
			// margin 100, others 200 and width 300 give a right edge of 600; dragging 50 left
			// gives width 350 and margin 50, and the cap of 380 keeps the margin at 20 or more
			// with spacing 20.
			var right = PreResizeMargin.Left + widthAdjustment + PreResizePanelSize.Width;
			var maxWidth = right - padding - widthAdjustment;
			panelWidth = Clamp(panelWidth - delta.X, ResizePanel.MinOpenWidth, maxWidth);
			marginLeft = right - widthAdjustment - panelWidth;
		}

		if (ResizeEdges.HasFlag(ResizeEdge.Top))
		{
			// Dragging up (negative Y) grows the height while Margin.Bottom stays put, up to the
			// space below the toolbar.
			var maxHeight = containerSize.Height - TopPadding - PreResizeMargin.Bottom;
			panelHeight = Clamp(panelHeight - delta.Y, MinPanelHeight, maxHeight);
		}
		else if (ResizeEdges.HasFlag(ResizeEdge.Bottom))
		{
			// Dragging the bottom edge keeps the top fixed: Margin.Bottom plus height stays
			// constant, and the height cap keeps Margin.Bottom at padding or more.
			var bottom = PreResizeMargin.Bottom + PreResizePanelSize.Height;
			var maxHeight = bottom - padding;
			panelHeight = Clamp(panelHeight + delta.Y, MinPanelHeight, maxHeight);
			marginBottom = bottom - panelHeight;
		}

		// Both are applied without animation, so the panel follows the pointer directly.
		ResizePanel.SetOpenWidth(panelWidth, false);
		SetPanelHeight(panelHeight, false);

		var newMargin = new Avalonia.Thickness(
			marginLeft,
			Margin.Top,
			Margin.Right,
			marginBottom);

		if (Margin != newMargin)
			Margin = newMargin;
	}

	public void EndResize()
	{
		ResizePanel = null;
		ResizeEdges = ResizeEdge.None;
	}

	public void FitToContainer(bool animate = true)
	{
		var containerSize = ContainerSize;

		if (containerSize.Width <= 0 || containerSize.Height <= 0)
			return;

		// Calculate the space available for the OpenWidth, subtracting padding, spacing, and the combined width of all closed panels.
		var totalClosedWidth = (Panels.Count - 1) * (App.Instance.Theme.PanelTileSize + Spacing);
		// Assumes one open panel, with each of the others taking tile width plus spacing.
		var availableOpenWidth = containerSize.Width - (Spacing * 2) - totalClosedWidth;

		foreach (var panel in Panels)
		{
			// Panels the user is currently resizing are left as they are.
			if (panel.ResizeActive)
				continue;

			// Clamp favours the minimum, so a too-narrow container still yields the minimum width;
			// for example, min 300 with 250 available gives 300.
			var width = Clamp(panel.OpenWidth, panel.MinOpenWidth, availableOpenWidth);
			if (width != panel.OpenWidth)
				panel.SetOpenWidth(width, animate && panel.State == State.Open);
		}

		if (ResizePanel is null)
		{
			var availableHeight = containerSize.Height - Spacing - TopPadding;
			SetPanelHeight(Clamp(PanelHeight, MinPanelHeight, availableHeight), animate);
		}

		// Re-applies the current margin through the constraints, since the sizes may have changed.
		ApplyMarginConstrained(Margin);
	}

	public void ResetLayout()
	{
		if (ResizePanel is not null)
			return;

		foreach (var p in Panels)
			p.SetOpenWidth(p.MinOpenWidth, false);
		SetPanelHeight(MinPanelHeight, false);

		var size = ContainerSize;
		// Adjust margin to follow TargetSize (SetOpenWidth isn't applied synchronously)
		ApplyMarginConstrained(
			new Thickness(
				size.Width / 2 - TargetSize.Width / 2,
				Spacing,
				Spacing,
				Spacing));
	}

	public void SelectAll()
	{
		ActivePanel?.SelectAll();
	}

	protected override void OnLoaded(RoutedEventArgs e)
	{
		base.OnLoaded(e);

		// Only direct visual children that are Panels are tracked.
		Panels = new List<Panel>(
			this
				.GetVisualChildren()
				.OfType<Panel>());

		// The first open panel starts out active; this is null if none is open.
		ActivePanel = Panels.FirstOrDefault(p => p.State == State.Open);

		foreach (var panel in Panels)
		{
			panel.StateChanged += OnPanelStateChanged;
			panel.CanSelectAllChanged += (sender, args) =>
			{
				if (sender is Panel { State: State.Open, CanSelectAll: true })
					CanSelectAll = true;
			};
		}

		const int minHeight = 128;
		var parent = TopLevel.GetTopLevel(this) as Window;
		// Throws if the top level is not a Window.
		parent!.MinWidth = CalculateMaxWidth();
		// The window must fit the default group height, the spacing and 128 more pixels.
		parent.MinHeight = App.Instance.Theme.DefaultPanelGroupHeight + Spacing + minHeight;
		// Switching to left alignment makes Margin.Left an absolute offset; the row starts centred
		// using its minimum width.
		HorizontalAlignment = HorizontalAlignment.Left;
		Margin = new Thickness(parent.ClientSize.Width / 2 - CalculateMinWidth() / 2, Spacing, Spacing, Spacing);

		var projectWindow = parent as ProjectWindow;
		// The earlier zoom mode is kept, so only a switch into FitSpace re-centres the row.
		var oldZoomMode = projectWindow.openglMonitor.ZoomState.Mode;

		projectWindow.openglMonitor.ZoomState.Changed += (sender, args) =>
		{
			var zoomState = projectWindow.openglMonitor.ZoomState;
			if (zoomState.Mode == ZoomMode.FitSpace && zoomState.Mode != oldZoomMode)
				Margin = new Thickness(parent.ClientSize.Width / 2 - Bounds.Width / 2, Spacing, Spacing, Spacing);

			oldZoomMode = zoomState.Mode;
		};

		parent.PropertyChanged += (sender, args) =>
		{
			// Client size changes refit and reposition the row, using the previous size to find
			// the old position fraction.
			if (args.Property == TopLevel.ClientSizeProperty)
				OnContainerResized((args.OldValue as Size?)!.Value, parent.ClientSize);
		};

		// Fades in after a short delay through the opacity transition set up in the constructor.
		DispatcherTimer.RunOnce(() => Opacity = 1, TimeSpan.FromMilliseconds(300));
	}

	private void OnContainerResized(Size oldSize, Size newSize)
	{
		// Keeps the row's centre at the same fraction of the width. For example, margin 200 and
		// width 400 in a 1000-wide window give centre 400 and fraction 0.4; at 1500 the centre
		// becomes 600, so the margin becomes 400.
		var xFrac = (Margin.Left + TargetSize.Width / 2) / oldSize.Width;
		FitToContainer(false);
		var margin = new Thickness(
			newSize.Width * xFrac - TargetSize.Width / 2,
			Margin.Top,
			Margin.Right,
			Margin.Bottom);

		ApplyMarginConstrained(margin);
	}

	private void ApplyMarginConstrained(Thickness margin, double? padding = null)
	{
		padding ??= Spacing;
		var containerSize = ContainerSize;
		var targetSize = TargetSize;

		if (margin.Left + targetSize.Width > containerSize.Width - padding)
			margin = new Thickness(
				containerSize.Width - (padding.Value + targetSize.Width),
				margin.Top,
				margin.Right,
				margin.Bottom);

		// The top limit uses the larger of the padding and the toolbar clearance.
		var bottom = Math.Max(padding.Value, TopPadding);
		if (margin.Bottom + targetSize.Height > containerSize.Height - bottom)
			margin = new Thickness(
				margin.Left,
				margin.Top,
				margin.Right,
				containerSize.Height - (targetSize.Height + bottom));

		// Lower bounds are applied last, so a row wider or taller than the container sticks to the
		// left and bottom padding.
		if (margin.Left < padding)
			margin = new Thickness(
				padding.Value,
				margin.Top,
				margin.Right,
				margin.Bottom);

		if (margin.Bottom < padding)
			margin = new Thickness(
				margin.Left,
				margin.Top,
				margin.Right,
				padding.Value);

		// Assigns only on change, avoiding a redundant property update.
		if (Margin != margin)
			Margin = margin;
	}

	private static double Clamp(double value, double min, double max) =>
		Math.Max(min, Math.Min(value, max));

	private double CalculateMinWidth()
	{
		// Starting width: the default width for one panel, 64 per other panel, spacing between
		// them and on both sides. For example, 3 panels, width 300 and spacing 20 give 300 + 128 +
		// 40 + 40 = 508.
		const int minWidth = 64;
		return App.Instance.Theme.DefaultPanelWidth +
			   minWidth * (Panels.Count - 1) +
			   Spacing * (Panels.Count - 1) +
			   Spacing * 2;
	}

	private double CalculateMaxWidth()
	{
		const int minWidth = 64;
		// Same shape as CalculateMinWidth but with the theme's maximum panel width; OnLoaded uses
		// it as the window's minimum width.
		return App.Instance.Theme.PanelWidthMax + minWidth * (Panels.Count - 1) + Spacing * (Panels.Count - 1) +
			   Spacing * 2;
	}

	private void OnPanelStateChanged(Panel panel, State oldState, State newState)
	{
		// Closing transitions are ignored; only an opening panel changes the active one.
		if (newState != State.Open)
			return;

		ActivePanel = panel;
		CanSelectAll = ActivePanel.CanSelectAll;

		// Closes every other open panel, so at most one stays open; any state events from those
		// closures return early in this handler.
		foreach (var other in Panels)
		{
			if (other != panel && other.State == State.Open)
				other.State = State.Closed;
		}

		// Refits with animation because the row width changes when panels open and close.
		FitToContainer(true);
	}
}
