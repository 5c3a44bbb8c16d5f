/*
 * A rounded tab header bound to a TabItem: it shows the item's optional icon and label, follows
 * changes to its header, icon and tooltip, and takes its colors from the theme and from its Active
 * and Selected state. A left press activates it and updates the selection among the sibling
 * headers in the parent StackPanel. If another sibling can be reordered, the press also starts a
 * drag. Pointer moves then slide this header sideways, shift the siblings it passes with animated
 * translations, and record a target index. Release moves the header within the panel's Children,
 * fires Reordered with the old and new index, and animates the header into its slot.
 */
namespace Octopus.Colori.UI;


using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;

using Octopus.Colori.Core;

using System;
using System.Linq;
using OpenTK.Mathematics;
using DotNext.Collections.Generic;

using MATH = System.Math;

public class TabHeader : Border {
    private bool active;
    private bool selected;

    public event EventHandler<TabHeader>?           Activated;
    public event EventHandler<TabHeader>?           SelectedChanged;
    /// <summary>
    /// The tuple carries the index before and after the move within the parent panel's Children.
    /// </summary>
    public event EventHandler<Tuple<int, int>>?  Reordered;

    public TabItem TabItem      { get; private set; }
    public bool    CanReorder   { get; protected set; }
    public bool    CanMultiSelect  { get; protected set; }

    protected Grid Contents { get; private set; }

    /// <summary>
    /// Activated fires only when the value turns true, but OnActiveChanged runs both ways and ends
    /// by copying Active into Selected.
    /// </summary>
    public bool Active {
        get => this.active;
        set {
            if (this.active != value) {
                this.active = value;

                if (this.active) {
                    this.Activated?.Invoke(this, this);
                }

                this.OnActiveChanged();
            }
        }
    }

    public bool Selected {
        get => this.selected;
        set {
            if (this.selected != value) {
                this.selected = value;

                this.SelectedChanged?.Invoke(this, this);

                this.OnSelectedChanged();
            }
        }
    }

    /// <summary>
    /// Null when the parent isn't a StackPanel; Reorder and all pointer and drag paths dereference
    /// it, so they need a StackPanel parent.
    /// </summary>
    protected StackPanel? Container => this.Parent as StackPanel;

    private TextBlock? Label { get; set; }
    private FontIcon?  Icon  { get; set; }

    private bool DragActive { get; set; }
    /// <summary>
    /// Pointer position in window coordinates when the current move began; null means no move is in
    /// progress, and the first Move call fills it in.
    /// </summary>
    private Point? PreMovePointerPosition { get; set; }
    /// <summary>
    /// Target slot worked out by Move; null means the header would stay where it is.
    /// </summary>
    private int? ReorderIndex { get; set; }

    /// <summary>
    /// Offset in pixels that keeps the header visually where it was dropped once it sits in its new
    /// slot, so EndMove can animate it from there to zero.
    /// </summary>
    private Vector2d ReorderTransitionStartPosition { get; set; }
    
    public TabHeader(TabItem tabItem, bool canReorder = true, bool canMultiSelect = false) {
        this.Height = 28;
        
        this.TabItem = tabItem;
        this.Cursor = new Cursor(StandardCursorType.Hand);
        this.CanReorder = canReorder;
        this.CanMultiSelect = canMultiSelect;

        var theme = App.Instance.Theme;

        this.Contents = new Grid {
            VerticalAlignment = VerticalAlignment.Center,
            ColumnDefinitions = [
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(1, GridUnitType.Star)
            ]
        };

        if (tabItem.HeaderIcon != null) {
            // The negative left margin and positive right margin space the icon from the label;
            // with no header the icon keeps the default margin.
            this.Icon = new FontIcon(
                FontIcon.GlyphFromString(tabItem.HeaderIcon),
                tabItem.HeaderIconFilled ?? false
            ) {
                FontSize = 16,
                Margin = tabItem.Header == null ? default : new Thickness(-5, -1f, 5, 0f),
            };

            tabItem.HeaderIconChanged += (s, e) => {
                this.Icon.Glyph = tabItem.HeaderIcon;
            };

            Grid.SetColumn(this.Icon, 0);
            this.Contents.Children.Add(this.Icon);
        }

        if (tabItem.Header != null) {
            // The label starts at font size 1, and the FontSize transition animates it up when
            // OnLoaded sets 11.
            this.Label = new TextBlock {
                Text = tabItem.Header,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontSize = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0f, 1f, 0f, 0f),
                Foreground = theme.StrongTextColor.ToAvaloniaBrush(),
                Transitions = [
                    new DoubleTransition {
                        Property = TextBlock.FontSizeProperty,
                        Duration = theme.DefaultTransitionDuration,
                        Easing = theme.DefaultTransitionEasing,
                    },
                ]
            };

            App.Instance.ThemeChanged += (s, theme) => {
                this.Label.Foreground = App.Instance.Theme.StrongTextColor.ToAvaloniaBrush();
            };

            tabItem.HeaderChanged += (s, e) => {
                this.Label.Text = tabItem.Header;

                // An explicit ToolTip takes precedence; the header text becomes the tip only while
                // none is set.
                if (tabItem.ToolTip == null) {
                    ToolTip.SetTip(this, tabItem.Header);
                }

                if (this.Icon != null) {
                    // An empty header gives the icon symmetric negative margins so it sits alone;
                    // otherwise it gets the same spacing used beside a label.
                    this.Icon.Margin = string.IsNullOrEmpty(tabItem.Header)
                        ? new Thickness(-4, 0, -4, -0.5f)
                        : new Thickness(-5, -1f, 5, 0f);
                }
            };

            Grid.SetColumn(this.Label, 1);
            this.Contents.Children.Add(this.Label);
        }

        tabItem.ToolTipChanged += (s, e) => {
            ToolTip.SetTip(this, tabItem.ToolTip ?? tabItem.Header);
        };

        ToolTip.SetTip(this, tabItem.ToolTip ?? tabItem.Header);

        this.Child = this.Contents;
        this.Padding = new Thickness(12f, 0f, 12f, 0f);

        this.Background = theme.TabBackground.ToAvaloniaBrush();

        // Background priority is Active, then Selected, then the plain tab color.
        App.Instance.ThemeChanged += (s, t) => {
            this.Background = this.Active
                ? t.ActiveTabBackground.ToAvaloniaBrush()
                : this.Selected
                    ? t.SelectedTabBackground.ToAvaloniaBrush()
                    : t.TabBackground.ToAvaloniaBrush();
        };

        this.CornerRadius = new CornerRadius(6d);
    }

    /// <summary>
    /// Moves this header to newIndex in the panel's Children, which must be a valid index, and does
    /// nothing if it is already there. Any pending drag target is discarded, and with fireEvent
    /// Reordered reports the index before and after the move.
    /// </summary>
    public void Reorder(uint newIndex, bool fireEvent = false) {
        var currentIndex = this.Container!.Children.IndexOf(this);

        if (currentIndex != newIndex) {
            this.Container!.Children.Move(currentIndex, (int) newIndex);

            this.ReorderIndex = null;

            if (fireEvent) {
                this.Reordered?.Invoke(this, new Tuple<int, int>(currentIndex, this.Container!.Children.IndexOf(this)));
            }
        }
    }

    /// <summary>
    /// Setting the real size here starts the label's grow-in transition.
    /// </summary>
    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e) {
        base.OnLoaded(e);

        if (this.Label is not null) {
            this.Label.FontSize = 11d;
        }
    }

    protected override void OnPointerEntered(PointerEventArgs e) {
        base.OnPointerEntered(e);

        var theme = App.Instance.Theme;

        // Inactive tabs borrow the active color as a hover highlight; the active tab keeps its
        // color.
        if (!this.Active) {
            this.Background = theme.ActiveTabBackground.ToAvaloniaBrush();
        }
    }

    protected override void OnPointerExited(PointerEventArgs e) {
        base.OnPointerExited(e);

        var theme = App.Instance.Theme;

        if (!this.Active) {
            // Restores the Selected or plain color, because the hover color replaced it.
            this.Background = this.Selected
                ? theme.SelectedTabBackground.ToAvaloniaBrush()
                : theme.TabBackground.ToAvaloniaBrush();
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e) {
        base.OnPointerPressed(e);

        var currentPoint = e.GetCurrentPoint(this);

        if (currentPoint.Properties.IsLeftButtonPressed) {
            // The set is taken before activation, so it reflects the selection as it stood when
            // the press happened.
            var selectedHeaders = this.Container!.Children.OfType<TabHeader>().Where(t => t.Selected).ToHashSet();

            // Setting Active runs OnActiveChanged, which also marks this header Selected.
            this.Active = true;
            e.Handled = true;

            // macOS uses Command (Meta) or Shift; other systems use Ctrl or Shift.
            var multiSelect = OperatingSystem.IsMacOS()
                ? e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Shift)
                : e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Shift);

            // With a modifier the earlier selection is set back to true and kept; otherwise every
            // other earlier-selected header is cleared, leaving only this one.
            if (this.CanMultiSelect && multiSelect) {
                selectedHeaders.ForEach(t => t.Selected = true);
            } else {
                selectedHeaders.Where(t => t != this).ForEach(t => t.Selected = false);
            }

            var otherHeader = this.Container!.Children
                .OfType<TabHeader>()
                .Where(t => t != this && t.CanReorder);

            // A drag starts only if some other reorderable sibling exists, using window
            // coordinates so positions stay comparable across moves.
            if (!this.DragActive && this.CanReorder && otherHeader?.Any() == true) {
                this.DragActive = true;
                this.BeginDrag(e.GetPosition(null));
            }
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e) {
        base.OnPointerMoved(e);

        if (this.DragActive) {
            this.Drag(e.GetPosition(null));
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e) {
        base.OnPointerReleased(e);

        if (this.DragActive) {
            this.DragActive = false;

            this.EndDrag();
        }
    }

    private void BeginDrag(Point pointerPosition) {
        
    }

    private void Drag(Point pointerPosition) {
        this.Move(pointerPosition);
    }

    private void EndDrag() {
        this.EndMove();
    }

    /// <summary>
    /// The high ZIndex draws this header above the siblings it slides over. The new transform has
    /// no transitions, so it follows the pointer without lag.
    /// </summary>
    private void BeginMove(Point pointerPosition) {
        this.PreMovePointerPosition = pointerPosition;

        var theme = App.Instance.Theme;

        this.Background = theme.DragTabBackground.ToAvaloniaBrush();
        this.ZIndex = 1000;

        this.RenderTransform = new TranslateTransform(0d, 0d);
    }

    /// <summary>
    /// On first use, creates a TranslateTransform with X and Y transitions so later assignments
    /// animate; an existing TranslateTransform is reused as it is.
    /// </summary>
    private static void AnimateRenderTransform(Visual control, in Vector2d translate) {
        if (control.RenderTransform is not TranslateTransform translateTransform) {
            control.RenderTransform = new TranslateTransform();

            translateTransform = control.RenderTransform as TranslateTransform;

            translateTransform!.Transitions = [
                new DoubleTransition {
                    Property = TranslateTransform.XProperty,
                    Duration = App.Instance.Theme.DefaultTransitionDuration,
                    Easing   = App.Instance.Theme.DefaultTransitionEasing
                },
                new DoubleTransition {
                    Property = TranslateTransform.YProperty,
                    Duration = App.Instance.Theme.DefaultTransitionDuration,
                    Easing   = App.Instance.Theme.DefaultTransitionEasing
                }
            ];
        }

        translateTransform.X = translate.X;
        translateTransform.Y = translate.Y;
    }

    /// <summary>
    /// Each call recomputes the target from the total horizontal delta since BeginMove. The first
    /// call only records the start, so its delta is zero.
    /// </summary>
    private void Move(Point pointerPosition) {
        if (this.PreMovePointerPosition is null) {
            this.BeginMove(pointerPosition);
        }

        // Only the X component is used; vertical pointer movement is ignored.
        var moveDelta = pointerPosition - this.PreMovePointerPosition!.Value;

        if (this.RenderTransform is TranslateTransform translateTransform) {
            translateTransform.X = moveDelta.X;
        }

        this.ReorderIndex = null;

        var currentIndex = this.Container!.Children.IndexOf(this);  // Currently selected index
        var animationOffset = 0d;                                   // Reorder animation start offset (px)

        for (var index = 0; index < this.Container!.Children.Count; index++) {
            if (index < currentIndex && this.Container!.Children[index] is TabHeader tabHeader && tabHeader.CanReorder) {
                // A left sibling counts as passed once this header's shifted left edge crosses the
                // sibling's midpoint; it is pushed right by this width plus spacing, and the
                // target is the smallest passed index. Example: widths 80, spacing 4, this header
                // at X 168 moved by -50 reaches 118; sibling 1 spans 84 to 164 with midpoint 124,
                // so it shifts by 84 and ReorderIndex becomes 1.
                if (this.Bounds.X + moveDelta.X < tabHeader.Bounds.Right - tabHeader.Bounds.Width / 2d) {
                    animationOffset -= tabHeader.Bounds.Width + this.Container.Spacing;
                    
                    AnimateRenderTransform(tabHeader, new Vector2d(this.Bounds.Width + this.Container.Spacing, 0));

                    this.ReorderIndex = this.ReorderIndex == null ? index : MATH.Min(this.ReorderIndex.Value, index);
                } else {
                    AnimateRenderTransform(tabHeader, Vector2d.Zero);
                }
            } else if (index > currentIndex && this.Container!.Children[index] is TabHeader tabHeader0 && tabHeader0.CanReorder) {
                // Mirror of the left case: the shifted right edge must pass a right sibling's
                // midpoint, the sibling moves left, and the target is the largest passed index.
                if (this.Bounds.Right + moveDelta.X > tabHeader0.Bounds.X + tabHeader0.Bounds.Width / 2d) {
                    animationOffset += tabHeader0.Bounds.Width + this.Container.Spacing;

                    AnimateRenderTransform(tabHeader0, new Vector2d(-(this.Bounds.Width + this.Container.Spacing), 0));

                    this.ReorderIndex = this.ReorderIndex == null ? index : MATH.Max(this.ReorderIndex.Value, index);
                } else {
                    AnimateRenderTransform(tabHeader0, Vector2d.Zero);
                }
            }
        }

        // Continuing the example: the offset is -84, so the start position is -50 - (-84) = 34.
        // After the move to index 1 the layout X is 84, and 84 + 34 = 118 is where the pointer
        // left the header.
        this.ReorderTransitionStartPosition = animationOffset == 0
            ? Vector2d.Zero
            : new Vector2d(moveDelta.X - animationOffset, 0);
    }

    private void EndMove() {
        // Siblings drop their shift, since the Children move below puts them in their final slots.
        foreach(var other in this.Container!.Children.OfType<TabHeader>().Where(t => t != this && t.CanReorder)) {
            other.RenderTransform = null;
        }

        if (ReorderIndex != null) {
            var currentIndex = this.Container!.Children.IndexOf(this);

            this.Container!.Children.Move(currentIndex, ReorderIndex.Value);
            
            ReorderIndex = null;

            // The header starts at the saved offset so it appears not to jump when its layout slot
            // changes.
            this.RenderTransform = new TranslateTransform(this.ReorderTransitionStartPosition.X, this.ReorderTransitionStartPosition.Y);

            this.Reordered?.Invoke(this, new Tuple<int, int>(currentIndex, this.Container!.Children.IndexOf(this)));
        }

        this.PreMovePointerPosition = null;

        this.Background = this.Active
            ? App.Instance.Theme.ActiveTabBackground.ToAvaloniaBrush()
            : App.Instance.Theme.TabBackground.ToAvaloniaBrush();

        this.ZIndex = 0;

        // Adding transitions before zeroing X and Y animates the header into its slot; without a
        // reorder it slides back from where it was dragged.
        if (this.RenderTransform is TranslateTransform translateTransform) {
            translateTransform.Transitions = [
                new DoubleTransition {
                    Property = TranslateTransform.XProperty,
                    Duration = App.Instance.Theme.DefaultTransitionDuration,
                    Easing = App.Instance.Theme.DefaultTransitionEasing
                },
                new DoubleTransition {
                    Property = TranslateTransform.YProperty,
                    Duration = App.Instance.Theme.DefaultTransitionDuration,
                    Easing = App.Instance.Theme.DefaultTransitionEasing
                }
            ];

            translateTransform.X = 0d;
            translateTransform.Y = 0d;
        }        
    } 

    /// <summary>
    /// Icons are filled only while active, and only when HeaderIconFilled leaves that choice open.
    /// </summary>
    protected virtual void OnActiveChanged() {
        var theme = App.Instance.Theme;

        if (this.Active) {
            this.Cursor = new(StandardCursorType.Arrow);
            this.Background = theme.ActiveTabBackground.ToAvaloniaBrush();

            if (this.Icon is not null) {
                if (!this.TabItem.HeaderIconFilled.HasValue) {
                    this.Icon.Filled = true;
                }
            }

            // Posted at Loaded priority so BringIntoView runs after layout has settled.
            Dispatcher.UIThread.Post(() => {
                this.BringIntoView();
            }, DispatcherPriority.Loaded);
        } else {
            if (this.Icon is not null) {
                if(!this.TabItem.HeaderIconFilled.HasValue) {
                    this.Icon.Filled = false;
                }
            }

            this.Cursor = new(StandardCursorType.Hand);
            this.Background = this.Selected ? theme.SelectedTabBackground.ToAvaloniaBrush() : theme.TabBackground.ToAvaloniaBrush();
        }

        // Activating a header always selects it, and deactivating it deselects it.
        this.Selected = this.Active;
    }

    /// <summary>
    /// The active color outranks the selection color, so the background changes only for inactive
    /// headers.
    /// </summary>
    protected virtual void OnSelectedChanged() {
        var theme = App.Instance.Theme;

        if (!this.Active) {
            this.Background = this.Selected ? theme.SelectedTabBackground.ToAvaloniaBrush() : theme.TabBackground.ToAvaloniaBrush();
        }
    }
}
