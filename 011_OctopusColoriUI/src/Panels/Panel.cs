/*
 * Implements a glass-styled panel that switches between a small closed tile and an open, resizable
 * panel inside a panel group. Setting State raises StateChanged and then runs Open or Close. These
 * set MaxWidth, Height, corner radius and cursor, and show or hide the contents and footer found
 * when the control loads. While open, pointer presses are routed by hit testing: resizable edges
 * and corners start a group resize, the sidebar partition resizes the overlay sidebar, and
 * anywhere else moves the group; a press on a closed tile opens it. Size changes animate through
 * shared transitions that are removed during drag resizes and non-animated changes.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using Octopus.Colori.Core;
using System;
using System.Linq;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Octopus.Colori.UI.Panels
{
    /// <summary>
    /// Only subclasses can create a panel, since the constructor is protected; they supply
    /// contents, footer, sidebar and the minimum sizes.
    /// </summary>
    public class Panel : GlassBorder
    {
        private string title;

        /// <summary>
        /// Equal values are ignored. Before OnLoaded has found the header, only the field changes,
        /// and OnLoaded later copies it into the header.
        /// </summary>
        public string Title { 
            get => title; 
            set
            {
                if (title == value)
                    return;

                title = value;
                if (PanelHeader != null)
                    PanelHeader.Text = title;
            } 
        }

        public FontIconGlyph Icon { get; protected set; }

        public delegate void StateChangedEventHandler(Panel panel, State oldState, State newState);

        public event StateChangedEventHandler? StateChanged;

        private State state;

        /// <summary>
        /// StateChanged is raised after the field changes but before Open or Close runs, so
        /// handlers see the new state while the layout still reflects the old one. A value other
        /// than Open or Closed is stored and announced before the switch throws.
        /// </summary>
        public State State
        {
            get => state;
            set
            {
                if (value == state)
                    return;

                var oldState = state;
                state = value;
                StateChanged?.Invoke(this, oldState, state);

                switch (state)
                {
                    case State.Open:
                        Open();
                        break;
                    case State.Closed:
                        Close();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        private bool canSelectAll;

        /// <summary>
        /// CanSelectAllChanged fires only on an actual change of the flag, which subclasses set.
        /// </summary>
        public bool CanSelectAll
        {
            get => canSelectAll;
            protected set
            {
                if (canSelectAll == value)       
                    return;

                canSelectAll = value;
                CanSelectAllChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler? CanSelectAllChanged;

        protected PanelHeader PanelHeader { get; private set; }

        protected PanelGroup? PanelGroup { get; private set; }

        protected PanelContents? Contents { get; set; }

        protected PanelFooter? Footer { get; set; }

        protected PanelSidebar? PanelSidebar { get; set; }

        /// <summary>
        /// Set on a press that hits no resize edge and cleared on release or capture loss; while
        /// set, pointer moves are forwarded to the group as a move.
        /// </summary>
        private bool DragActive { get; set; }

        /// <summary>
        /// Width the panel takes when open. It survives closing, because Close limits the visible
        /// width through MaxWidth and leaves Width alone.
        /// </summary>
        public double OpenWidth { get; private set; }

        /// <summary>
        /// Until OnLoaded finds the parent group, the theme's default group height is used.
        /// </summary>
        public double OpenHeight => PanelGroup?.PanelHeight ?? App.Instance.Theme.DefaultPanelGroupHeight;

        public double MinOpenWidth { get; protected set; }

        public double MinOpenHeight { get; protected set; }

        public bool ResizeActive => ActiveResizeEdges != ResizeEdge.None;

        private ResizeEdge ActiveResizeEdges { get; set; }

        /// <summary>
        /// Edges last used to pick the cursor, so the cursor is only reassigned when the hovered
        /// edges change. Open and Close reset it so the next move recomputes it.
        /// </summary>
        private ResizeEdge HoverResizeEdges { get; set; }

        // Outer margin (horizontal) between the contents area and an overlay sidebar. Subclasses whose
        // sidebar lives inside the contents area leave this at zero.
        protected virtual double SidebarSpacing => 0;

        // How much width an open sidebar must leave to the contents area at the maximum open width.
        protected virtual double MinContentsWidth => App.Instance.Theme.DefaultPanelWidth;

        // Resizing dragged on the vertical partition between this panel and its overlay sidebar.
        private bool SidebarResizeActive { get; set; }

        /// <summary>
        /// Pointer X and sidebar width captured when a partition drag starts. SidebarResize
        /// measures every move against these, not against the previous move.
        /// </summary>
        private double PreSidebarResizePointerX { get; set; }

        private double PreSidebarResizeWidth { get; set; }

        /// <summary>
        /// For example, OpenWidth 900, SidebarSpacing 0 and MinContentsWidth 400 give 500. On a
        /// narrow panel this can drop below the sidebar's minimum, and the callers then fall back
        /// to MinSidebarWidth.
        /// </summary>
        private double MaxSidebarWidth => OpenWidth - SidebarSpacing - MinContentsWidth;

        /// <summary>
        /// Edge bands are 6 units deep. A corner reaches 16 units along the other axis. The
        /// partition accepts 3 units of slack on either side.
        /// </summary>
        private const double ResizeEdgeThickness = 6.0;
        private const double ResizeCornerSize = 16.0;
        private const double SidebarPartitionTolerance = 3.0;

        /// <summary>
        /// Kept apart from the opacity transition so the three size transitions can be removed and
        /// re-added as a group.
        /// </summary>
        private readonly ITransition[] sizeTransitions;

        private bool SizeTransitionsSuspended { get; set; }

        /// <summary>
        /// Full open width; Open subtracts the contents margins itself.
        /// </summary>
        private double ContentWidth => OpenWidth;
        
        /// <summary>
        /// For example, OpenHeight 600, a header of 40 with margins 8 and 8, and a footer of 30
        /// with margins 4 and 4 leave 600 − 56 − 38 = 506. Header and footer only count once
        /// OnLoaded has found them.
        /// </summary>
        private double ContentHeight
        {
            get 
            { 
                var height = OpenHeight;

                if (PanelHeader != null)
                    height -= App.Instance.Theme.PanelHeaderHeight + App.Instance.Theme.PanelHeaderMargin.Y + App.Instance.Theme.PanelHeaderMargin.W;

                if (Footer != null)
                    height -= App.Instance.Theme.PanelFooterHeight + App.Instance.Theme.PanelFooterMargin.Y + App.Instance.Theme.PanelFooterMargin.W;

                return height; 
            }
        }

        protected Panel()
        {
            title = "Panel";
            Icon = FontIconGlyph.None;
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Bottom;
            ClipToBounds = true;
            // Tint is recomputed whenever the application theme changes.
            App.Instance.ThemeChanged += (s, e) => UpdateTint();

            // Initial state 
            Width = App.Instance.Theme.DefaultPanelWidth;
            // Subclasses may later change this; OnLoaded resets it to Width only when MinOpenWidth
            // is still unset.
            OpenWidth = Width;
            MinOpenHeight = App.Instance.Theme.DefaultPanelGroupHeight;

            // Close runs before Transitions is assigned, so the initial tile size is applied
            // without animation. Contents, footer, header and group are still null here, so only
            // the panel's own size, corner radius and cursor change.
            Close();

            // Set transitions
            sizeTransitions = [
                new DoubleTransition 
                { 
                    Property = WidthProperty, 
                    Duration = App.Instance.Theme.PanelTransitionDuration,
                    Easing = App.Instance.Theme.PanelTransitionEasing
                },
                new DoubleTransition 
                {
                    Property = MaxWidthProperty, 
                    Duration = App.Instance.Theme.PanelTransitionDuration,
                    Easing = App.Instance.Theme.PanelTransitionEasing
                },
                new DoubleTransition
                {
                    Property = HeightProperty,
                    Duration = App.Instance.Theme.PanelTransitionDuration,
                    Easing = App.Instance.Theme.PanelTransitionEasing
                }
            ];

            var transitions = new Transitions();
            foreach (var transition in sizeTransitions)
                transitions.Add(transition);

            // Opacity uses the theme's default timing, not the panel timing, and is never removed
            // by SuspendSizeTransitions.
            transitions.Add(new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = App.Instance.Theme.DefaultTransitionDuration,
                Easing = App.Instance.Theme.DefaultTransitionEasing
            });

            Transitions = transitions;
        }

        /// <summary>
        /// Width and, when open, MaxWidth change inside one transition scope, so both animate or
        /// both snap together. While closed, MaxWidth stays at tile size, so the new width only
        /// shows on the next Open. The sidebar then follows without animation when transitions are
        /// already suspended, as during a drag resize.
        /// </summary>
        internal void SetOpenWidth(double width, bool animate = true)
        {
            WithSizeTransitions(animate, () =>
            {
                OpenWidth = width;
                Width = OpenWidth;

                if (State == State.Open)
                    MaxWidth = OpenWidth;
            });

            // The overlay sidebar rides on top of the open panel, so keep it from consuming more than the
            // contents area it overlays. When the panel itself is shrunk, shrink the sidebar to match.
            if (PanelSidebar is { State: State.Open } && PanelSidebar.Width > MaxSidebarWidth)
                PanelSidebar.SetWidth(Math.Max(PanelSidebar.MinSidebarWidth, MaxSidebarWidth), animate && !SizeTransitionsSuspended);
        }

        /// <summary>
        /// Has no effect while closed, because Close fixes the height to the tile size and Open
        /// reads OpenHeight itself. The contents minimum height is the content height less its
        /// vertical margins, floored at zero.
        /// </summary>
        internal void ApplyOpenHeight(bool animate = true)
        {
            if (State != State.Open)
                return;

            WithSizeTransitions(animate, () =>
            {
                Height = OpenHeight;
                if (Contents != null)
                    Contents.MinHeight = Math.Max(0, ContentHeight - (Contents.Margin.Top + Contents.Margin.Bottom));
            });
        }

        /// <summary>
        /// Suspends only when no animation is wanted and nothing else has suspended already, and
        /// resumes only what it suspended. Inside a drag resize, suspension stays in place until
        /// EndResize resumes it.
        /// </summary>
        private void WithSizeTransitions(bool animate, Action action)
        {
            var suspended = !animate && !SizeTransitionsSuspended;

            if (suspended)
                SuspendSizeTransitions();

            action();

            if (suspended)
                ResumeSizeTransitions();
        }

        /// <summary>
        /// Depth-first pre-order search of the visual tree. Each child is tested before its
        /// descendants, so the first match in that order wins. A null name matches any control of
        /// type T. The root itself is never tested, and null is returned when nothing matches.
        /// </summary>
        public T? FindControlByName<T>(string? name, Visual? root = null) where T : class
        {
            foreach (var child in (root ?? this).GetVisualChildren())
            {
                if (child is T result)
                {
                    if (name is null || child.Name == name)
                        return result;
                }

                if (child is not null)
                {
                    var found = FindControlByName<T>(name, child);
                    if (found is not null)
                        return found;
                }    
            }

            return null;
        }

        /// <summary>
        /// Does nothing by default; subclasses override it.
        /// </summary>
        public virtual void SelectAll()
        {
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            // The initial tint is computed on load, when the hosting window and pointer state are
            // available.
            UpdateTint();

            PointerEntered += (s, ev) => UpdateTint();
            PointerExited += (s, ev) => UpdateTint();

            // The window's fullscreen changes pass their flag to UpdateTint directly, and its
            // GlassCapture is shared with this border.
            var window = TopLevel.GetTopLevel(this) as ProjectWindow;
            window.FullscreenChanged += (s, ev) => UpdateTint(ev);
            GlassCapture = window.GlassCapture;

            // From here on OpenHeight follows the group's panel height instead of the theme
            // default.
            PanelGroup = this.GetVisualParent<PanelGroup>();

            // A subclass that set MinOpenWidth keeps its own OpenWidth; otherwise the current
            // Width becomes both the open width and its minimum.
            if (MinOpenWidth <= 0) 
            {
                OpenWidth = Width;
                MinOpenWidth = OpenWidth;
            }

            // The header is found through the visual tree, while the contents and footer are found
            // through the logical tree.
            PanelHeader = FindControlByName<PanelHeader>(null);
            
            if (PanelHeader is not null)
            {
                PanelHeader.Text = Title;
                // The glyph text is the enum value's name as produced by ToString.
                PanelHeader.Icon.Glyph = Icon.ToString();    
            }
            
            Contents = this.FindLogicalDescendantOfType<PanelContents>();
            // This registers a class-wide handler each time a panel loads. Only this panel's width
            // change clears this instance's contents MinWidth, and only when Contents exists.
            WidthProperty.Changed.AddClassHandler<Panel>((s, b) =>
            {
                if (s == this && Contents != null)
                    Contents.MinWidth = 0;
            });

            Footer = this.FindLogicalDescendantOfType<PanelFooter>();
            if (Footer is not null)
            {
                // The footer fades over 250 ms with a cubic ease whenever Open or Close changes
                // its opacity.
                Footer.Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(250.0),
                        Easing = new CubicEaseInOut()
                    }
                };
            }

            // Setting Closed is a no-op when the state is already Closed, since the constructor
            // only called Close and left the field at its default, so Close is called directly then.
            if (State == State.Closed)
                Close();
            else
                State = State.Closed;

        }

        /// <summary>
        /// Clears the cursor set locally by Open, Close or UpdateResizeCursor.
        /// </summary>
        protected override void OnUnloaded(RoutedEventArgs e)
        {
            base.OnUnloaded(e);
            ClearValue(CursorProperty);
        }

        /// <summary>
        /// While open, only a left-button press with no gesture in progress starts anything. The
        /// partition is reported only when no edge was hit. Resizes capture the pointer so moves
        /// outside the panel still arrive. A drag neither captures nor marks the event handled.
        /// While closed, any press opens the panel.
        /// </summary>
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);

            if (State == State.Open)
            {
                if (!DragActive && !ResizeActive && !SidebarResizeActive && e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                {
                    var edges = HitTestResizeEdges(e.GetPosition(this));
                    if (edges == ResizeEdge.Sidebar)
                    {
                        e.Pointer.Capture(this);
                        BeginSidebarResize(e.GetPosition(null));
                        e.Handled = true;
                    }
                    else if (edges != ResizeEdge.None)
                    {
                        e.Pointer.Capture(this);
                        BeginResize(edges, e.GetPosition(null));
                        e.Handled = true;
                    }
                    else
                    {
                        DragActive = true;
                        BeginDrag(e.GetPosition(null));
                    }
                }
            }
            else if (State == State.Closed)
            {
                State = State.Open;
                UpdateTint();
            }
        }

        /// <summary>
        /// Ends whichever gesture is running. EndResize does nothing for a pure sidebar drag. After
        /// capture is released, the cursor is recomputed for where the pointer now sits.
        /// </summary>
        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);

            if (DragActive)
            {
                DragActive = false;
                EndDrag();
            }

            if (ResizeActive || SidebarResizeActive)
            {
                EndResize();
                SidebarResizeActive = false;
                if (e.Pointer.Captured == this)
                    e.Pointer.Capture(null);

                UpdateResizeCursor(HitTestResizeEdges(e.GetPosition(this)));
            }
        }

        /// <summary>
        /// Same cleanup as a release, except the cursor goes back to the plain arrow, since the
        /// pointer position is no longer tracked.
        /// </summary>
        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);

            if (DragActive)
            {
                DragActive = false;
                EndDrag();
            }

            if (ResizeActive || SidebarResizeActive)
            {
                EndResize();
                SidebarResizeActive = false;
                UpdateResizeCursor(ResizeEdge.None);
            }
        }

        /// <summary>
        /// Priority is resize, then sidebar, then drag, then hover. Gestures use top-level
        /// coordinates, while hover hit testing uses coordinates local to the panel.
        /// </summary>
        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);

            if (ResizeActive)
            {
                PanelGroup?.Resize(e.GetPosition(null));
            }
            else if (SidebarResizeActive)
            {
                SidebarResize(e.GetPosition(null));
            }
            else if (DragActive)
            {
                Drag(e.GetPosition(null));
            }
            else
            {
                UpdateResizeCursor(HitTestResizeEdges(e.GetPosition(this)));
            }
        }

        /// <summary>
        /// During a gesture the captured pointer may leave the panel, and the resize cursor is kept
        /// until the gesture ends.
        /// </summary>
        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);

            if (!ResizeActive && !SidebarResizeActive)
                UpdateResizeCursor(ResizeEdge.None);
        }

        /// <summary>
        /// Hook run at the end of Open, after layout, contents and cursor are set.
        /// </summary>
        protected virtual void OnOpened()
        {
        }

        /// <summary>
        /// Also runs from the constructor's Close, when PanelHeader and PanelGroup are still null,
        /// so neither branch applies then.
        /// </summary>
        protected virtual void OnClosed()
        {
            // When closing, a playback header hands its playback over to the group's active
            // panel header if both are playback headers. Otherwise it drops its own playback
            // source.
            if (PanelGroup?.ActivePanel?.PanelHeader is PlaybackPanelHeader activeHeader && PanelHeader is PlaybackPanelHeader closingHeader)
                closingHeader.Migrate(activeHeader);
            else if (PanelHeader is PlaybackPanelHeader ph)
                ph.PlaybackSource = null;
        }

        /// <summary>
        /// The link action opens the window's media panel if needed and then runs its import
        /// command with a null parameter.
        /// </summary>
        protected virtual void ShowHowToImport(string? text = null)
        {
            Contents?.ShowHowTo(text ?? "No media, [import media] to get started.", () =>
            {
                if (TopLevel.GetTopLevel(this) is ProjectWindow pw)
                {
                    if (pw.MediaPanel.State != State.Open)
                        pw.MediaPanel.State = State.Open;

                    pw.ImportCommand.Execute(null);
                }
            });
        }

        protected virtual void HideHowTo()
        {
            Contents?.HideHowTo();
        }

        /// <summary>
        /// Moving is done by the group, which receives top-level pointer positions.
        /// </summary>
        private void BeginDrag(Point pointerPosition)
        {
            PanelGroup?.BeginMove(pointerPosition);
        }

        private void Drag(Point pointerPosition)
        {
            PanelGroup?.Move(pointerPosition);
        }

        private void EndDrag()
        {
        }

        /// <summary>
        /// Size transitions are suspended so the group's size changes follow the pointer
        /// immediately instead of animating.
        /// </summary>
        private void BeginResize(ResizeEdge edges, Point pointerPosition)
        {
            ActiveResizeEdges = edges;

            SuspendSizeTransitions();
            PanelGroup?.BeginResize(this, edges, pointerPosition);
        }

        /// <summary>
        /// The guard lets Close and the release and capture-loss paths call this whatever the
        /// current gesture is. Transitions resume only after the group has finished.
        /// </summary>
        private void EndResize()
        {
            if (!ResizeActive)
                return;

            ActiveResizeEdges = ResizeEdge.None;
            PanelGroup?.EndResize();

            ResumeSizeTransitions();
        }

        /// <summary>
        /// PanelSidebar is non-null here because the partition hit test succeeds only when an open
        /// sidebar exists.
        /// </summary>
        private void BeginSidebarResize(Point pointerPosition)
        {
            SidebarResizeActive = true;
            PreSidebarResizePointerX = pointerPosition.X;
            PreSidebarResizeWidth = PanelSidebar!.Width;
        }

        private void SidebarResize(Point pointerPosition)
        {
            if (PanelSidebar is null)
                return;

            // Dragging the partition rebalances width between the panel and its sidebar, like resizing the
            // panel's own edges. The sidebar width is kept within its bounds and within the width the
            // (maximum width) contents area can spare, so the two panels never overlap.
            var width = PreSidebarResizeWidth - (pointerPosition.X - PreSidebarResizePointerX);
            // The sidebar sits to the right of the partition, so moving left widens it. For
            // example, start width 300, start X 1000, current X 950 gives 350. With a minimum of
            // 200 and a MaxSidebarWidth of 500, the result stays 350.
            width = Math.Max(PanelSidebar.MinSidebarWidth, Math.Min(width, MaxSidebarWidth));

            if (width == PanelSidebar.Width)
                return;

            PanelSidebar.SetWidth(width, animate: false);
        }

        // True when the pointer sits on the vertical partition between this panel and its open overlay
        // sidebar. Only meaningful while that space is actually available for resizing.
        private bool HitTestSidebarPartition(Point position)
        {
            // No partition is reported when MaxSidebarWidth leaves at most half a unit above the
            // sidebar minimum, since a drag could not change the width.
            if (PanelSidebar is not { State: State.Open } || MaxSidebarWidth <= PanelSidebar.MinSidebarWidth + 0.5)
                return false;

            // Derive the partition from the live position of the sidebar relative to this panel.
            var outer = PanelSidebar.TranslatePoint(default, this);
            if (outer is null)
                return false;

            var outerLeft = outer.Value.X;

            // With SidebarSpacing 8 and the sidebar's left edge at 600, the hit band runs from X
            // 589 to 603, over the sidebar's full height.
            return position.X >= outerLeft - SidebarSpacing - SidebarPartitionTolerance
                && position.X <= outerLeft + SidebarPartitionTolerance
                && position.Y >= outer.Value.Y
                && position.Y <= outer.Value.Y + PanelSidebar.Bounds.Height;
        }

        /// <summary>
        /// The flag makes suspend and resume idempotent, so the transitions are never removed or
        /// added twice.
        /// </summary>
        private void SuspendSizeTransitions()
        {
            if (SizeTransitionsSuspended)
                return;

            SizeTransitionsSuspended = true;
            Transitions?.RemoveAll(sizeTransitions);
        }

        private void ResumeSizeTransitions()
        {
            if (!SizeTransitionsSuspended)
                return;

            SizeTransitionsSuspended = false;
            Transitions?.AddRange(sizeTransitions);
        }

        /// <summary>
        /// Points outside the panel and a closed or ungrouped panel give None. Each axis is masked
        /// by the edges the group allows this panel to resize.
        /// </summary>
        private ResizeEdge HitTestResizeEdges(Point position)
        {
            if (State != State.Open || PanelGroup is null)
                return ResizeEdge.None;

            var size = Bounds.Size;
            if (position.X < 0 || position.Y < 0 || position.X > size.Width || position.Y > size.Height)
                return ResizeEdge.None;

            var resizableEdges = PanelGroup.ResizableEdges(this);
            var horizontalEdge = HitTestEdge(position.X, size.Width, ResizeEdgeThickness, ResizeEdge.Left, ResizeEdge.Right) & resizableEdges;
            var verticalEdge = HitTestEdge(position.Y, size.Height, ResizeEdgeThickness, ResizeEdge.Top, ResizeEdge.Bottom) & resizableEdges;

            // Corners are diagonal resize handles, so include them in the larger vertical band.
            if (verticalEdge != ResizeEdge.None && horizontalEdge == ResizeEdge.None)
            {
                // For example, on a 300 by 400 panel, a point at (10, 2) hits Top in the 6-unit
                // band but misses Left. Widening to 16 catches Left, giving the Left|Top corner.
                horizontalEdge = HitTestEdge(position.X, size.Width, ResizeCornerSize, ResizeEdge.Left, ResizeEdge.Right) & resizableEdges;
            }
            else if (horizontalEdge != ResizeEdge.None && verticalEdge == ResizeEdge.None)
            {
                verticalEdge = HitTestEdge(position.Y, size.Height, ResizeCornerSize, ResizeEdge.Top, ResizeEdge.Bottom) & resizableEdges;
            }

            var edges = horizontalEdge | verticalEdge;
            // The sidebar partition is only tested when no panel edge was hit.
            if (edges == ResizeEdge.None && HitTestSidebarPartition(position))
                edges = ResizeEdge.Sidebar;

            return edges;
        }

        /// <summary>
        /// The near edge is checked first, so it wins when the size is at most twice the thickness.
        /// </summary>
        private static ResizeEdge HitTestEdge(double position, double size, double thickness, ResizeEdge near, ResizeEdge far)
        {
            if (position <= thickness)
                return near;

            if (position >= size - thickness)
                return far;

            return ResizeEdge.None;
        }

        /// <summary>
        /// Does nothing while closed, which keeps the hand cursor set by Close. Combinations the
        /// switch does not list fall back to the arrow.
        /// </summary>
        private void UpdateResizeCursor(ResizeEdge edges)
        {
            if (State != State.Open || edges == HoverResizeEdges)
                return;

            HoverResizeEdges = edges;
            Cursor = App.Instance.GetCursor(edges switch
            {
                ResizeEdge.Left | ResizeEdge.Top => StandardCursorType.TopLeftCorner,
                ResizeEdge.Top | ResizeEdge.Right => StandardCursorType.TopRightCorner,
                ResizeEdge.Left | ResizeEdge.Bottom => StandardCursorType.BottomLeftCorner,
                ResizeEdge.Right | ResizeEdge.Bottom => StandardCursorType.BottomRightCorner,
                ResizeEdge.Left or ResizeEdge.Right or ResizeEdge.Sidebar => StandardCursorType.SizeWestEast,
                ResizeEdge.Top or ResizeEdge.Bottom => StandardCursorType.SizeNorthSouth,
                _ => StandardCursorType.Arrow
            });
        }

        /// <summary>
        /// Ends any resize, then shrinks the visible panel to a tile through MaxWidth and Height,
        /// while Width keeps the open width. Contents are hidden, disabled and scaled to zero, with
        /// their minimum size held at the full content size. In marketing mode the tile stays
        /// visible only while hovered.
        /// </summary>
        private void Close()
        {
            EndResize();
            SidebarResizeActive = false;
            HoverResizeEdges = ResizeEdge.None;
            MaxWidth = App.Instance.Theme.PanelTileSize;
            Height = App.Instance.Theme.PanelTileSize;
            CornerRadius = 14;
            
            if (Contents != null)
            {
                Contents.Opacity = 0;
                Contents.IsEnabled = false;
                Contents.MinHeight = ContentHeight;
                Contents.MinWidth = ContentWidth;
                Contents.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(0)");
            }

            if (Footer != null)
            {
                Footer.Opacity = 0;
                Footer.IsEnabled = false;
            }

            if (PanelHeader is not null)
                PanelHeader.Layout = PanelHeaderLayout.Tile;

            Cursor = App.Instance.GetCursor(StandardCursorType.Hand);

            if (App.Instance.Session.MarketingMode)
                Opacity = IsPointerOver ? 1 : 0;

            OnClosed();
        }

        /// <summary>
        /// The contents minimum size becomes the open content area minus the contents margins. The
        /// header switches to its titlebar layout before OnOpened runs.
        /// </summary>
        private void Open()
        {
            MaxWidth = OpenWidth;
            Height = OpenHeight;
            HoverResizeEdges = ResizeEdge.None;
            CornerRadius = 16;
            
            if (Contents != null)
            {
                Contents.Opacity = 1;
                Contents.IsEnabled = true;
                Contents.MinHeight = ContentHeight - (Contents.Margin.Top + Contents.Margin.Bottom);
                Contents.MinWidth = ContentWidth - (Contents.Margin.Left + Contents.Margin.Right);
                Contents.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(1)");
            }

            if (Footer != null)
            {
                Footer.Opacity = 1;
                Footer.IsEnabled = true;
            }

            if (PanelHeader is not null)
                PanelHeader.Layout = PanelHeaderLayout.Titlebar;

            Cursor = App.Instance.GetCursor(StandardCursorType.Arrow);

            if (App.Instance.Session.MarketingMode)
                Opacity = 1;

            OnOpened();
        }

        /// <summary>
        /// A hovered closed tile gets the hover background. Otherwise, marketing mode or fullscreen
        /// selects the fullscreen background. Fullscreen comes from the event argument when one is
        /// given, else from the hosting window, and counts as false when neither is known.
        /// Marketing-mode opacity is reapplied on every call.
        /// </summary>
        private void UpdateTint(bool? fullscreen = null)
        {
            if (IsPointerOver && State == State.Closed)
            {
                Tint = App.Instance.Theme.PanelHoverBackground.ToAvaloniaColor();
            }
            else
            {
                if (fullscreen is null && TopLevel.GetTopLevel(this) is ProjectWindow pw)
                    fullscreen = pw.Fullscreen;

                Tint = App.Instance.Session.MarketingMode || fullscreen.GetValueOrDefault()
                    ? App.Instance.Theme.PanelFullscreenBackground.ToAvaloniaColor()
                    : App.Instance.Theme.PanelBackground.ToAvaloniaColor();
            }

            if (App.Instance.Session.MarketingMode)
            {
                if (State == State.Open)
                    Opacity = 1;
                else
                    Opacity = IsPointerOver ? 1 : 0;
            }
        }
    }
}
