/*
 * A dotted, half-transparent line through a container's centre at a given angle, drawn as a guide
 * and ignored by hit testing. The angle is a fraction of a full turn.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using System;

namespace Octopus.Colori.UI;

internal class HueGuide : Line
{
    private float Angle { get; set; }

    public HueGuide(float angle, Rect container)
    {
        Angle = angle;

        Opacity = 0.5;
        Stroke = Brushes.Black;
        StrokeThickness = 1;
        // Zero-length dashes drawn with round caps show as dots three units apart.
        StrokeDashArray = new AvaloniaList<double>
        {
            0,
            3
        };
        StrokeLineCap = PenLineCap.Round;
        IsHitTestVisible = false;

        Layout(container);
    }

    /// <summary>
    /// Recomputes the end points for a new container size. For example, angle 0.25 gives π/2, and a
    /// 100 by 100 container gives radius 49, so the line runs from (50,1) to (50,99).
    /// </summary>
    public void Layout(Rect container)
    {
        double radius = Math.Min(container.Width, container.Height) / 2 - StrokeThickness;
        double centerX = container.Width / 2;
        double centerY = container.Height / 2;
        double angle = Angle * 2.0f * Math.PI;

        double deltaX = Math.Cos(angle) * radius;
        double deltaY = Math.Sin(angle) * radius;

        StartPoint = new Point(centerX - deltaX, centerY - deltaY);
        EndPoint = new Point(centerX + deltaX, centerY + deltaY);
    }
}
