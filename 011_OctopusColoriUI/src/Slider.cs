/*
 * A custom Avalonia slider whose template is built in code rather than from a style. It draws
 * either a fill bar that grows from the start of the track or a round handle moved by a render
 * transform, inside a transparent hit area. Pointer handlers on that area set Value from the
 * pointer position, track press and drag state, and widen the track and handle while the pointer
 * is over it or pressed. Changes to Value, bounds, Minimum or Maximum reposition the fill or
 * handle. Drag events are raised in order: DragStarted on press, DragValueChanged for each value
 * change while a drag is active, and DragEnded on release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Octopus.Colori.Core;
using OpenTK.Mathematics;
using Brush = Avalonia.Media.Brush;
using Color = Avalonia.Media.Color;
using Colors = Avalonia.Media.Colors;
using Point = Avalonia.Point;
using Size = Avalonia.Size;

namespace Octopus.Colori.UI;

/// <summary>
/// Each visual part is created by the template below and kept in a private property, so the pointer
/// handlers and update methods can resize and move it later.
/// </summary>
public class Slider : Avalonia.Controls.Slider
{
    /// <summary>
    /// All three drag events carry the slider's Value at the moment they fire.
    /// </summary>
    public event EventHandler<double>? DragStarted;
    public event EventHandler<double>? DragEnded;
    /// <summary>
    /// Raised from the ValueChanged handler only while DragActive is true, so value changes made
    /// outside a drag do not reach it.
    /// </summary>
    public event EventHandler<double>? DragValueChanged;

    /// <summary>
    /// Set by BeginDrag on press and cleared by EndDrag on release; it gates DragValueChanged.
    /// </summary>
    public bool DragActive { get; private set; }

    /// <summary>
    /// Fixed by the constructor; it decides whether the template creates TrackFill or TrackHandle,
    /// and the other one stays null.
    /// </summary>
    public SliderStyle Style { get; private set; }
    /// <summary>
    /// Restored by a double click on the hit area; the constructor initialises it to the starting
    /// Value of 0.
    /// </summary>
    public double DefaultValue { get; set; }
    /// <summary>
    /// In Handle style these colours become the stops of the track gradient, with CenterValueColor
    /// added as a middle stop when it is set. They are read only inside UpdateTrackBackground, so a
    /// change shows after that method next runs.
    /// </summary>
    public Color4 MinimumValueColor { get; set; }
    public Color4 MaximumValueColor { get; set; }
    public Color4? CenterValueColor { get; set; }
    /// <summary>
    /// When non-null, and only while the track is active in Handle style, a tick pattern with this
    /// count is layered over the gradient.
    /// </summary>
    public uint? Ticks { get; set; }
    public float TickSize { get; set; }

    /// <summary>
    /// A setter-only helper used by UpdateTrackSize for horizontal sliders. It resizes the bar and
    /// the fill together. In Handle style it also resets the bar's corner radius to half the
    /// thickness so the ends stay fully rounded.
    /// </summary>
    private double TrackHeight
    {
        set
        {
            if (TrackBar != null)
            {
                TrackBar.Height = value;
                if (Style == SliderStyle.Handle)
                {
                    TrackBar.CornerRadius = new CornerRadius(value / 2d);
                }
            }
            if (TrackFill != null)
            {
                TrackFill.Height = value;
            }
        }
    }

    /// <summary>
    /// The vertical counterpart of TrackHeight. It sets the thickness through Width instead of
    /// Height.
    /// </summary>
    private double TrackWidth
    {
        set
        {
            if (TrackBar != null)
            {
                TrackBar.Width = value;
                if (Style == SliderStyle.Handle)
                {
                    TrackBar.CornerRadius = new CornerRadius(value / 2d);
                }
            }
            if (TrackFill != null)
            {
                TrackFill.Width = value;
            }
        }
    }

    /// <summary>
    /// Null until the template runs.
    /// </summary>
    private Ellipse? TrackHandle { get; set; }
    private Border? TrackFill { get; set; }
    private Border? TrackBar { get; set; }
    private Border? InteractionContainer { get; set; }

    /// <summary>
    /// The handle diameter grows from 9 to 12 while the slider is active.
    /// </summary>
    private double InactiveThumbSize => 9;
    private double ActiveThumbSize => 12;

    /// <summary>
    /// The horizontal track thickness is 3 for Handle and 4 for Fill when idle, and 6 for both when
    /// active.
    /// </summary>
    private double InactiveHeight => Style == SliderStyle.Handle ? 3 : 4;
    private double ActiveHeight => 6;

    private double InactiveWidth => Style == SliderStyle.Handle ? 5 : 4;
    private double ActiveWidth => 8;
    
    /// <summary>
    /// The hit area is thicker than the visible track, so the pointer does not have to land exactly
    /// on the thin bar.
    /// </summary>
    private double interactionHeight = 24;
    private double interactionWidth = 24;

    /// <summary>
    /// isPressed is set by a press inside the hit area. isDragging is set by the first move after
    /// that press. isPressedOutside marks that the pointer left while pressed and the pointer was
    /// captured.
    /// </summary>
    private bool isDragging = false;
    private bool isPressed = false;
    private bool isPressedOutside = false;
    
    public Slider(Avalonia.Layout.Orientation orientation, SliderStyle style)
    {
        // Turning clipping off lets the handle and its drop shadow draw past the slider's bounds,
        // which happens at both ends of the range.
        ClipToBounds = false;
        
        Orientation = orientation;
        Style = style;
        
        Value = 0;
        DefaultValue = Value;
        Minimum = 0;
        Maximum = 1;

        MinimumValueColor = App.Instance.Theme.SliderMinimumBackground;
        MaximumValueColor = App.Instance.Theme.SliderMaximumBackground;
        
        TickSize = 6f;

        // The template returns the hit-area border as the root. Each time the template is applied,
        // it assigns new parts to the properties and subscribes new handlers.
        Template = new FuncControlTemplate<Slider>((parent, a) =>
        {
            switch (Style)
            {
                case SliderStyle.Fill:
                {
                    switch (orientation)
                    {
                        case Avalonia.Layout.Orientation.Horizontal:
                            // The fill is left-aligned, so it grows from the left edge; its Width
                            // is set later by UpdateTrackFill.
                            TrackFill = new Border
                            {
                                HorizontalAlignment = HorizontalAlignment.Left,
                                VerticalAlignment = VerticalAlignment.Center,
                                Height = InactiveHeight,
                                CornerRadius = new CornerRadius(2),

                                Background = App.Instance.Theme.PlaybackControlsColor.ToAvaloniaBrush(),

                                Transitions = new Transitions
                                {
                                    new DoubleTransition
                                    {
                                        Property = HeightProperty,
                                        Duration = App.Instance.Theme.DefaultTransitionDuration,
                                        Easing = App.Instance.Theme.DefaultTransitionEasing
                                    },
                                }
                            };
                            break;
                        case Avalonia.Layout.Orientation.Vertical:
                            // The fill is bottom-aligned so it grows upward. This matches
                            // UpdateSliderValue, which maps the top edge to Maximum.
                            TrackFill = new Border
                            {
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Bottom,
                                Width = InactiveWidth,
                                CornerRadius = new CornerRadius(2),

                                Background = App.Instance.Theme.PlaybackControlsColor.ToAvaloniaBrush(),
                                
                                Transitions = new Transitions
                                {
                                    new DoubleTransition
                                    {
                                        Property = WidthProperty,
                                        Duration = App.Instance.Theme.DefaultTransitionDuration,
                                        Easing = App.Instance.Theme.DefaultTransitionEasing
                                    }
                                }
                            };
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                    // Brushes are created once from the theme, so a theme change has to reassign
                    // the fill brush here.
                    App.Instance.ThemeChanged += (s, e) =>
                    {
                        TrackFill!.Background = App.Instance.Theme.PlaybackControlsColor.ToAvaloniaBrush();
                    };
                    break;
                }
                case SliderStyle.Handle:
                {
                    // The handle sits at the centre of the bar, and UpdateTrackHandle shifts it
                    // from there with a render transform. Its size transitions run at half the
                    // default duration.
                    TrackHandle = new Ellipse
                    {
                        StrokeThickness = 1,
                        
                        Stroke = App.Instance.Theme.SliderHandleStrokeColor.ToAvaloniaBrush(),
                        Fill = App.Instance.Theme.SliderHandleColor.ToAvaloniaBrush(),
                        
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        
                        Width = InactiveThumbSize,
                        Height = InactiveThumbSize,

                        Transitions = new Transitions
                        {
                            new DoubleTransition
                            {
                                Property = WidthProperty,
                                Duration = App.Instance.Theme.DefaultTransitionDuration / 2,
                                Easing = App.Instance.Theme.DefaultTransitionEasing
                            },
                            new DoubleTransition
                            {
                                Property = HeightProperty,
                                Duration = App.Instance.Theme.DefaultTransitionDuration / 2,
                                Easing = App.Instance.Theme.DefaultTransitionEasing
                            }
                        },
                        
                        Effect = new DropShadowEffect
                        {
                            Color = Colors.Black,
                            OffsetX = 1,
                            OffsetY = 2,
                            BlurRadius = 8,
                            Opacity = 0.25
                        }
                    };
                    break;
                }
            }

            // The bar holds whichever part Style created as its child. Only Fill style animates
            // the bar's thickness.
            switch (orientation)
            {
                case Avalonia.Layout.Orientation.Horizontal:
                    TrackBar = new Border
                    {
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Center,
                        Height = InactiveHeight,
                        CornerRadius = new CornerRadius(InactiveHeight / 2),
                        
                        Background = App.Instance.Theme.SliderBackgroundColor.ToAvaloniaBrush(),
                        Child = Style == SliderStyle.Handle ? TrackHandle : TrackFill,
                        
                        Transitions = Style == SliderStyle.Fill ? 
                        [
                            new DoubleTransition
                            {
                                Property = HeightProperty,
                                Duration = App.Instance.Theme.DefaultTransitionDuration,
                                Easing = App.Instance.Theme.DefaultTransitionEasing
                            }
                        ] :
                        null
                    };
                    break;
                case Avalonia.Layout.Orientation.Vertical:
                    TrackBar = new Border
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Width = InactiveWidth,
                        CornerRadius = new CornerRadius(InactiveWidth / 2),
                        
                        Background = App.Instance.Theme.SliderBackgroundColor.ToAvaloniaBrush(),
                        Child = Style == SliderStyle.Handle ? TrackHandle : TrackFill,
                        
                        Transitions = Style == SliderStyle.Fill ? 
                        [
                            new DoubleTransition
                            {
                                Property = WidthProperty,
                                Duration = App.Instance.Theme.DefaultTransitionDuration / 2,
                                Easing = App.Instance.Theme.DefaultTransitionEasing
                            }
                        ] :
                        null
                    };
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            App.Instance.ThemeChanged += (s, e) =>
            {
                TrackBar!.Background = App.Instance.Theme.SliderBackgroundColor.ToAvaloniaBrush();
            };
            
            // Paints the gradient in Handle style; in Fill style it does nothing, so the theme
            // background set above stays.
            UpdateTrackBackground();

            // The grid centres the bar across the slider's thickness.
            Grid trackContainer;
            switch (orientation)
            {
                case Avalonia.Layout.Orientation.Horizontal:
                    trackContainer = new Grid
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { TrackBar },
                    };
                    break;
                case Avalonia.Layout.Orientation.Vertical:
                    trackContainer = new Grid
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children = { TrackBar },
                    };
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            switch (orientation)
            {
                case Avalonia.Layout.Orientation.Horizontal:
                    // The Transparent background, rather than none, makes the whole border respond
                    // to hit testing, so presses near the track still count.
                    InteractionContainer = new Border
                    {
                        Height = interactionHeight,
                        Background = Brushes.Transparent,
                        
                        Child = trackContainer
                    };
                    break;
                case Avalonia.Layout.Orientation.Vertical:
                    InteractionContainer = new Border
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Background = Brushes.Transparent,
                        Width = interactionWidth,

                        Child = trackContainer
                    };
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Trace of a double click. The first press starts a drag and jumps the value, and its
            // release ends the drag. The second press has ClickCount 2 and only restores
            // DefaultValue. DragActive is false by then, so that reset raises no DragValueChanged,
            // and the second release's EndDrag does nothing.
            InteractionContainer.PointerPressed += (s, e) =>
            {
                if (e.ClickCount == 2)
                {
                    // Double click resets to the default value
                    Value = DefaultValue;
                    e.Handled = true;
                    return;
                }
                
                isPressed = true;
                
                // BeginDrag runs before the value jump, so the jump to the pressed position is
                // already reported through DragValueChanged.
                BeginDrag();
                UpdateSliderValue(e);
                e.Handled = true;
            };
            // Clears all press state and releases the capture taken when the pointer left while
            // pressed. UpdateTrackSize then shrinks the track unless the pointer is still over it.
            InteractionContainer.PointerReleased += (s, e) =>
            {
                isPressed = false;
                isDragging = false;

                if (isPressedOutside)
                {
                    e.Pointer.Capture(null);
                }
                isPressedOutside = false;
                
                EndDrag();
                UpdateTrackSize();
            };
            // Moves without a prior press only hover. After a press, every move recomputes Value.
            InteractionContainer.PointerMoved += (s, e) =>
            {
                if (isPressed)
                {
                    isDragging = true;
                }
                        
                if (isDragging)
                {
                    UpdateSliderValue(e);
                }
            };
            // Returning over the area while pressed outside drops the capture, and normal hover
            // handling resumes.
            InteractionContainer.PointerEntered += (s, e) =>
            {
                if (isPressedOutside)
                {
                    e.Pointer.Capture(null);
                    isPressedOutside = false;
                }
                UpdateTrackSize();
            };
            // Leaving while pressed captures the pointer to the hit area, so moves and the release
            // keep arriving. UpdateSliderValue clamps positions outside the area to the nearest
            // end.
            InteractionContainer.PointerExited += (s, e) =>
            {
                if (isPressed)
                {
                    isPressedOutside = true;
                    e.Pointer.Capture(InteractionContainer);
                }
                UpdateTrackSize();
            };
            
            // Bounds is observed as well because both the fill length and the handle offset scale
            // with the slider's current size.
            parent.GetObservable(ValueProperty).Subscribe(_ => UpdateTrackFillOrHandle());
            parent.GetObservable(BoundsProperty).Subscribe(_ => UpdateTrackFillOrHandle());
            parent.GetObservable(MinimumProperty).Subscribe(_ => UpdateTrackFillOrHandle());
            parent.GetObservable(MaximumProperty).Subscribe(_ => UpdateTrackFillOrHandle());

            return InteractionContainer;
        });
    
        // Only changes made during a drag are forwarded, so values set from code at other times
        // raise no drag event.
        ValueChanged += (sender, e) =>
        {
            if (DragActive)
            {
                DragValueChanged?.Invoke(this, Value);
            }
        };
    }

    /// <summary>
    /// The desired size along the slider's axis is reported as 0: width for horizontal, height for
    /// vertical. The slider therefore asks only for its thickness, and its length comes from
    /// whatever space the parent arranges.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var result = base.MeasureOverride(availableSize);
        if (Orientation != Avalonia.Layout.Orientation.Horizontal)
        {
            return result.WithHeight(0);
        }

        return result.WithWidth(0);
    }

    /// <summary>
    /// The track counts as active when the pointer is over the hit area, a press is held, or a
    /// press continued outside. For example, a horizontal Handle slider goes from thickness 3 to 6
    /// and handle size 9 to 12, and both animate through the transitions set in the template.
    /// </summary>
    private void UpdateTrackSize()
    {
        if (InteractionContainer != null)
        {
            bool shouldBeActive =
                InteractionContainer.IsPointerOver ||
                isPressed ||
                isPressedOutside;
            
            switch (Orientation)
            {
                case Avalonia.Layout.Orientation.Horizontal:
                    TrackHeight = shouldBeActive ? ActiveHeight : InactiveHeight;
                    break;
                case Avalonia.Layout.Orientation.Vertical:
                    TrackWidth = shouldBeActive ? ActiveWidth : InactiveWidth;
                    break;
            }
            
            UpdateTrackBackground();

            if (TrackHandle != null)
            {
                TrackHandle.Width = shouldBeActive ? ActiveThumbSize : InactiveThumbSize;
                TrackHandle.Height = shouldBeActive ? ActiveThumbSize : InactiveThumbSize;
            }
        }
    }

    /// <summary>
    /// Does anything only in Handle style. It builds a linear gradient along the orientation from
    /// the minimum colour, through the optional centre colour, to the maximum colour. While active
    /// with Ticks set, it wraps that gradient in a tick brush sized to the active thickness and the
    /// current length of Bounds.
    /// </summary>
    public void UpdateTrackBackground()
    {
        if (Style == SliderStyle.Handle && TrackBar != null)
        {
            bool shouldBeActive =
                InteractionContainer != null && InteractionContainer.IsPointerOver ||
                isPressed ||
                isPressedOutside;
            
            IBrush minimumValueBrush;
            switch (Orientation)
            {
                case Avalonia.Layout.Orientation.Horizontal:
                // Both orientations share one branch because GradientBrush.Linear takes the
                // orientation as an argument.
                case Avalonia.Layout.Orientation.Vertical:
                    var colors = new List<Color4>() { MinimumValueColor };
                    if (CenterValueColor.HasValue)
                    {
                        colors.Add(CenterValueColor.Value);
                    }
                    colors.Add(MaximumValueColor);
                    
                    minimumValueBrush = GradientBrush.Linear(colors.ToArray(), Orientation);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            
            TrackBar.Background =
                shouldBeActive && Ticks != null 
                    ? RepeatingBrush.Ticks(
                        App.Instance.Theme.SliderTickColor,
                        TickSize,
                        Orientation == Avalonia.Layout.Orientation.Vertical
                            ? new Vector2d(ActiveWidth, Bounds.Height)
                            : new Vector2d(Bounds.Width, ActiveHeight), 
                        Orientation, 
                        Ticks.Value,
                        minimumValueBrush)
                    : minimumValueBrush;
        }
    }

    /// <summary>
    /// Called by the Value, Bounds, Minimum and Maximum observers to redraw the part that matches
    /// Style.
    /// </summary>
    private void UpdateTrackFillOrHandle()
    {
        switch (Style)
        {
            case SliderStyle.Fill:
                UpdateTrackFill();
                break;
            case SliderStyle.Handle:
                UpdateTrackHandle();
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(Style), Style, null);
        }
    }

    /// <summary>
    /// Returns early when Minimum equals Maximum, which avoids dividing by zero, and when the size
    /// is still 0 before layout. Example: Minimum 0, Maximum 1, Value 0.25 and width 200 give a
    /// fill width of 50.
    /// </summary>
    private void UpdateTrackFill()
    {
        if (TrackFill == null || Maximum == Minimum)
            return;

        double normalized = (Value - Minimum) / (Maximum - Minimum);
        switch (Orientation)
        {
            case Avalonia.Layout.Orientation.Horizontal:
            {
                if (Bounds.Width == 0)
                    return;

                TrackFill.Width = normalized * Bounds.Width;
                break;
            }
            case Avalonia.Layout.Orientation.Vertical:
            {
                if (Bounds.Height == 0)
                    return;

                TrackFill.Height = normalized * Bounds.Height;
                break;
            }
        }
    }

    /// <summary>
    /// Moves the handle from the bar's centre by the value's distance from the midpoint. Example:
    /// normalized 0.25 and width 200 give an X offset of (0.25 − 0.5) × 200 = −50.
    /// </summary>
    private void UpdateTrackHandle()
    {
        if (TrackHandle == null || Maximum == Minimum)
            return;

        double normalized = (Value - Minimum) / (Maximum - Minimum);
        switch (Orientation)
        {
            case Avalonia.Layout.Orientation.Horizontal:
            {
                if (Bounds.Width == 0)
                    return;

                TrackHandle.RenderTransform = new TranslateTransform((normalized - 0.5) * Bounds.Width, 0);
                break;
            }
            case Avalonia.Layout.Orientation.Vertical:
            {
                if (Bounds.Height == 0)
                    return;
                
                // The vertical offset uses 0.5 − normalized, so higher values move the handle up,
                // toward negative Y.
                TrackHandle.RenderTransform = new TranslateTransform(0, (0.5 - normalized) * Bounds.Height);
                break;
            }
        }
    }

    /// <summary>
    /// Maps the pointer position, relative to the slider, to a fraction of the range clamped to
    /// 0..1. Horizontal example: width 200 and X 150 give 0.75. Vertical example: height 100 and Y
    /// 20 give 1 − 0.2 = 0.8, because the top edge is Maximum.
    /// </summary>
    private void UpdateSliderValue(PointerEventArgs e)
    {
        Point pos = e.GetPosition(this);
        double normalized = 0;
        switch (Orientation)
        {
            case Avalonia.Layout.Orientation.Horizontal:
                normalized = Math.Clamp(pos.X / Bounds.Width, 0, 1);
                break;
            case Avalonia.Layout.Orientation.Vertical:
                normalized = 1 - Math.Clamp(pos.Y / Bounds.Height, 0, 1);
                break;
        }

        // Scales the fraction back into the range; with Minimum 10 and Maximum 20, a fraction of
        // 0.8 gives 18.
        Value = Minimum + normalized * (Maximum - Minimum);
    }

    /// <summary>
    /// The guard makes DragStarted fire once per drag, even if a press arrives while a drag is
    /// already active.
    /// </summary>
    private void BeginDrag()
    {
        if (!DragActive)
        {
            DragActive = true;
            DragStarted?.Invoke(this, Value);
        }
    }

    /// <summary>
    /// Also runs on the release after a double-click reset; with no active drag it raises nothing.
    /// </summary>
    private void EndDrag()
    {
        if (DragActive)
        {
            DragActive = false;
            DragEnded?.Invoke(this, Value);
        }
    }
}
