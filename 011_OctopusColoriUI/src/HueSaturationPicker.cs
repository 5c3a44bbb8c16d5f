/*
 * Lets the user pick a hue and saturation on a circular wheel. The angle around the centre gives
 * the hue as a fraction of a full turn, and the distance from the centre divided by the radius
 * gives the saturation. A left press inside the circle starts a captured drag that turns each
 * pointer position into Hue and Saturation and raises HueSaturationChanged, and property observers
 * then move the indicator. Setting Hue or Saturation in code moves and recolours the indicator
 * without raising the event. A context menu adds or clears hue guides in the shared session, and
 * the canvas rebuilds its guide children whenever that collection reports a change.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using DotNext.Collections.Generic;
using OpenTK.Mathematics;
using Octopus.Colori.UI.Commands;
using Octopus.Colori.UI.Session;
using SkiaSharp;

namespace Octopus.Colori.UI;

public class HueSaturationPicker : Canvas
{
    /// <summary>
    /// Both properties are read as fractions: Hue in [0, 1) of a full turn and Saturation in [0, 1]
    /// of the radius. UpdateFromPointer only produces these ranges, but values set directly are not
    /// clamped.
    /// </summary>
    public static readonly StyledProperty<double> HueProperty = AvaloniaProperty.Register<HueSaturationPicker, double>(name: nameof(Hue), defaultValue: 0);
    public static readonly StyledProperty<double> SaturationProperty = AvaloniaProperty.Register<HueSaturationPicker, double>(name: nameof(Saturation), defaultValue: 0);

    public double Hue
    {
        get => GetValue(HueProperty);
        set => SetValue(HueProperty, value);
    }

    public double Saturation
    {
        get => GetValue(SaturationProperty);
        set => SetValue(SaturationProperty, value);
    }

    private const double IndicatorRadius = 4.5;

    private readonly Ellipse _wheel;
    private readonly Ellipse _saturationOverlay;
    private readonly Ellipse _indicator;
    private bool _isDragging;

    public event EventHandler<HueSaturationChangedEventArgs>? HueSaturationChanged;

    /// <summary>
    /// Fill colour for the indicator: the current hue and saturation at full value and full
    /// opacity.
    /// </summary>
    private Color4 Color => Color4.FromHsv(new Vector4((float)Hue, (float)Saturation, 1.0f, 1.0f));

    public HueSaturationPicker()
    {
        Width = 240;
        Height = 240;
        // A transparent background, rather than none, makes the whole canvas receive pointer
        // events.
        Background = Brushes.Transparent;

        // The wheel ignores hit testing, so presses fall through to the overlay and the canvas
        // beneath it.
        _wheel = new Ellipse
        {
            StrokeThickness = 1,
            Stroke = App.Instance.Theme.SliderHandleStrokeColor.ToAvaloniaBrush(),
            Fill = GradientBrush.RadialHue(buckets: 64),
            IsHitTestVisible = false
        };

        _saturationOverlay = new Ellipse
        {
            Fill = GradientBrush.Radial(Color4.White, Color4.Transparent),
            Cursor = new Cursor(StandardCursorType.Cross)
        };

        _saturationOverlay.ContextRequested += (s, e) =>
        {
            var menu = new ContextMenu();
            var menuItems = menu.Items;

            menuItems.Add(new MenuItem
            {
                Header = "Add Guide",
                Command = new Lambda(() =>
                {
                    // The hue comes from where the menu was requested, using the same
                    // angle-to-fraction conversion as UpdateFromPointer. Distance from the centre
                    // is ignored, so a guide records only a hue.
                    e.TryGetPosition(this, out var point);

                    var cx = Bounds.Width / 2;
                    var cy = Bounds.Height / 2;

                    var dx = point.X - cx;
                    var dy = point.Y - cy;

                    var angle = Math.Atan2(dy, dx);
                    if (angle < 0)
                        angle += 2 * Math.PI;

                    var hue = angle / (2 * Math.PI);
                    App.Instance.Session.HueGuides.Add((float)hue);
                })
            });

            menuItems.Add(new MenuItem
            {
                Header = "Clear Guides",
                Command = new Lambda(App.Instance.Session.HueGuides.Clear),
                IsEnabled = App.Instance.Session.HueGuides.Entries.Any()
            });

            menu.Open(this);

            // Marking the request handled stops it from bubbling to ancestors that could open
            // their own menu.
            e.Handled = true;
        };

        // The indicator is not hit-testable, so a press on it still reaches the canvas and can
        // start a drag.
        _indicator = new Ellipse
        {
            Width = IndicatorRadius * 2,
            Height = IndicatorRadius * 2,
            StrokeThickness = 1,
            Stroke = Color4.Black.ToAvaloniaBrush(),
            Fill = Color.ToAvaloniaBrush(),
            IsHitTestVisible = false,
            Effect = new DropShadowEffect
            {
                Color = Avalonia.Media.Colors.Black,
                OffsetX = 1,
                OffsetY = 2,
                BlurRadius = 8,
                Opacity = 0.25
            }
        };

        Children.Add(_wheel);
        Children.Add(_saturationOverlay);

        // Guides go after the overlay and before the indicator, so the indicator draws above them.
        // Bounds is still empty during construction, and Layout repositions each guide once real
        // bounds arrive.
        App.Instance.Session.HueGuides.Entries.ForEach(g => Children.Add(new HueGuide(g, Bounds)));

        Children.Add(_indicator);

        // Size changes drive Layout. Hue and Saturation each reposition the indicator, so setting
        // both runs two passes.
        this.GetObservable(BoundsProperty).Subscribe(_ => Layout());
        this.GetObservable(HueProperty).Subscribe(_ => PositionIndicator());
        this.GetObservable(SaturationProperty).Subscribe(_ => PositionIndicator());

        App.Instance.Session.HueGuides.Changed += (s, e) =>
        {
            // Every guide child is replaced with one per entry in the event's list. ToList copies
            // the matches first because Children cannot change while it is being enumerated.
            Children.Where(x => x is HueGuide).ToList().ForEach(g => Children.Remove(g));
            e.Entries.ForEach(g => Children.Add(new HueGuide(g, Bounds)));
        };
    }

    /// <summary>
    /// Stretches the wheel and overlay to the full bounds, then recomputes the indicator and the
    /// guides, which both depend on the current size.
    /// </summary>
    private void Layout()
    {
        var w = Bounds.Width;
        var h = Bounds.Height;

        _wheel.Width = w;
        _wheel.Height = h;
        Canvas.SetLeft(_wheel, 0);
        Canvas.SetTop(_wheel, 0);

        _saturationOverlay.Width = w;
        _saturationOverlay.Height = h;
        Canvas.SetLeft(_saturationOverlay, 0);
        Canvas.SetTop(_saturationOverlay, 0);

        PositionIndicator();

        Children.OfType<HueGuide>().ForEach(g => g.Layout(Bounds));
    }

    private void PositionIndicator()
    {
        // Inverse of UpdateFromPointer. On a 240 by 240 canvas with Hue 0.25 and Saturation 0.5,
        // angle is pi/2 and dist is 60, giving point (120, 180). Subtracting the radius centres
        // the ellipse at top-left (115.5, 175.5).
        var r = Math.Min(Bounds.Width, Bounds.Height) / 2.0;
        var cx = Bounds.Width / 2.0;
        var cy = Bounds.Height / 2.0;

        var angle = Hue * 2.0 * Math.PI;
        var dist = Saturation * r;

        var px = cx + Math.Cos(angle) * dist;
        var py = cy + Math.Sin(angle) * dist;

        Canvas.SetLeft(_indicator, px - IndicatorRadius);
        Canvas.SetTop(_indicator, py - IndicatorRadius);
        _indicator.Fill = Color.ToAvaloniaBrush();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        // Only the left button starts a drag, and only when the press lies within the inscribed
        // circle of radius min(width, height) / 2.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            var p = e.GetPosition(this);

            var r = Math.Min(Bounds.Width, Bounds.Height) / 2.0;
            var dx = p.X - Bounds.Width / 2.0;
            var dy = p.Y - Bounds.Height / 2.0;
            if (Math.Sqrt(dx * dx + dy * dy) > r)
            {
                return;
            }

            _isDragging = true;
            // Capture keeps move and release events coming to this control if the pointer leaves
            // it during a drag.
            e.Pointer.Capture(this);
            UpdateFromPointer(p);
            Cursor = new Cursor(StandardCursorType.Cross);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        if (_isDragging)
        {
            UpdateFromPointer(e.GetPosition(this));
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        // A release ends any drag, whichever button was lifted.
        _isDragging = false;
        e.Pointer.Capture(null);
        Cursor = null;
    }

    private void UpdateFromPointer(Point p)
    {
        var r = Math.Min(Bounds.Width, Bounds.Height) / 2.0;
        var cx = Bounds.Width / 2.0;
        var cy = Bounds.Height / 2.0;

        var dx = p.X - cx;
        var dy = p.Y - cy;

        var dist = Math.Sqrt(dx * dx + dy * dy);
        // Saturation is clamped to 1, so dragging past the rim pins the indicator to the edge
        // while it still follows the angle. On a 240 by 240 canvas, pointer (120, 180) gives dx 0,
        // dy 60, dist 60 and sat 0.5, and Atan2 gives pi/2, so hue is 0.25.
        var sat = Math.Min(1.0, dist / r);

        var angle = Math.Atan2(dy, dx);
        // Atan2 returns (-pi, pi], and adding a full turn maps it to [0, 2pi), which keeps the hue
        // fraction in [0, 1). Because y grows downward, hue increases clockwise on screen.
        if (angle < 0) angle += 2 * Math.PI;

        var hue = angle / (2 * Math.PI);

        // These assignments fire the property observers, which reposition the indicator.
        Hue = hue;
        Saturation = sat;

        _indicator.Fill = Color.ToAvaloniaBrush();

        // The event is raised on every pointer update, even when the values have not changed.
        HueSaturationChanged?.Invoke(this, new HueSaturationChangedEventArgs(hue, sat));
    }
}

public class HueSaturationChangedEventArgs : EventArgs
{
    public double Hue { get; }

    public double Saturation { get; }

    public HueSaturationChangedEventArgs(double h, double s)
    {
        Hue = h;
        Saturation = s;
    }
}
