/*
 * Converts OpenTK colours and vectors to and from Avalonia's types and builds the brushes and
 * icons the UI paints with: linear, radial and hue-wheel gradients, and tick marks drawn over a
 * background brush.
 */
using Avalonia;
using Avalonia.Media;
using OpenTK.Mathematics;
using Color = Avalonia.Media.Color;

namespace Octopus.Colori.UI;

/// <summary>
/// Conversions between the theme's colours and Avalonia's.
/// </summary>
public static class ColorExtensions
{
	public static Color ToAvaloniaColor(this Color4 color)
		=> Color.FromArgb(ToByte(color.A), ToByte(color.R), ToByte(color.G), ToByte(color.B));

	public static SolidColorBrush ToAvaloniaBrush(this Color4 color) => new SolidColorBrush(color.ToAvaloniaColor());

	public static Color4 WithAlpha(this Color4 color, float alpha) => new(color.R, color.G, color.B, alpha);

	public static Vector2 ToVector2(this Point point) => new((float)point.X, (float)point.Y);

	public static Vector2 ToVector2(this Avalonia.Vector vector) => new((float)vector.X, (float)vector.Y);

	/// <summary>
	/// Channels are clamped before scaling. Math.Round rounds halves to even, so 0.5 gives 127.5,
	/// which rounds to 128, and 1.2 gives 255.
	/// </summary>
	private static byte ToByte(float channel) => (byte)Math.Round(Math.Clamp(channel, 0, 1) * 255);
}

/// <summary>
/// The icon of each kind of item in the media tree.
/// </summary>
public static class ItemExtensions
{
	/// <summary>
	/// Arms are tested in order, and any other item gets the plain file icon.
	/// </summary>
	public static FontIconGlyph ItemTypeIcon(this Core.Project.IItem item) => item switch
	{
		Core.Project.IVideoClip => FontIconGlyph.VideoFile,
		Core.Project.IImageClip => FontIconGlyph.ImageFile,
		Core.Project.IFolder => FontIconGlyph.Media,
		_ => FontIconGlyph.File,
	};
}

/// <summary>
/// The gradients the sliders and the hue wheel are painted with.
/// </summary>
public static class GradientBrush
{
	/// <summary>
	/// The first colour sits at the start point: the left edge for horizontal, the bottom edge for
	/// vertical.
	/// </summary>
	public static IBrush Linear(Color4[] colors, Avalonia.Layout.Orientation orientation)
	{
		var brush = new LinearGradientBrush
		{
			StartPoint = new RelativePoint(0, orientation == Avalonia.Layout.Orientation.Horizontal ? 0.5 : 1, RelativeUnit.Relative),
			EndPoint = new RelativePoint(orientation == Avalonia.Layout.Orientation.Horizontal ? 1 : 0.5, orientation == Avalonia.Layout.Orientation.Horizontal ? 0.5 : 0, RelativeUnit.Relative),
		};
		for (int i = 0; i < colors.Length; i++)
		{
			// Stops are spaced evenly from 0 to 1, so three colours sit at 0, 0.5 and 1; a single
			// colour sits at 0.
			brush.GradientStops.Add(new GradientStop(colors[i].ToAvaloniaColor(), colors.Length == 1 ? 0 : i / (double)(colors.Length - 1)));
		}
		return brush;
	}

	public static IBrush Radial(Color4 center, Color4 edge)
		=> new RadialGradientBrush { GradientStops = { new GradientStop(center.ToAvaloniaColor(), 0), new GradientStop(edge.ToAvaloniaColor(), 1) } };

	/// <summary>
	/// The hue circle, in buckets of equal hue around the centre, starting with red at the top.
	/// </summary>
	public static IBrush RadialHue(int buckets)
	{
		var brush = new ConicGradientBrush();
		// One extra stop is added, and i % buckets gives it hue 0 again, so the circle closes from
		// red back to red.
		for (int i = 0; i <= buckets; i++)
		{
			brush.GradientStops.Add(new GradientStop(Color4.FromHsv(new Vector4(i % buckets / (float)buckets, 1, 1, 1)).ToAvaloniaColor(), i / (double)buckets));
		}
		return brush;
	}
}

/// <summary>
/// Tick marks repeated along a slider over its background.
/// </summary>
public static class RepeatingBrush
{
	/// <summary>
	/// Paints the background rectangle, then the ticks. Stretch.Fill scales the drawing to whatever
	/// area the brush covers.
	/// </summary>
	public static IBrush Ticks(Color4 tickColor, float tickSize, Vector2d size, Avalonia.Layout.Orientation orientation, uint ticks, IBrush background)
	{
		var horizontal = orientation == Avalonia.Layout.Orientation.Horizontal;
		var group = new DrawingGroup();
		group.Children.Add(new GeometryDrawing { Brush = background, Geometry = new RectangleGeometry(new Rect(0, 0, size.X, size.Y)) });
		var pen = new Pen(tickColor.ToAvaloniaBrush(), 1);
		for (uint i = 0; i < ticks; i++)
		{
			// Ticks run edge to edge, so 5 ticks sit at 0, 0.25, 0.5, 0.75 and 1; a single tick is
			// centred. Vertical ticks are counted from the bottom.
			var along = ticks == 1 ? 0.5 : i / (double)(ticks - 1);
			var line = horizontal
				? new LineGeometry(new Point(along * size.X, (size.Y - tickSize) / 2), new Point(along * size.X, (size.Y + tickSize) / 2))
				: new LineGeometry(new Point((size.X - tickSize) / 2, (1 - along) * size.Y), new Point((size.X + tickSize) / 2, (1 - along) * size.Y));
			group.Children.Add(new GeometryDrawing { Pen = pen, Geometry = line });
		}
		return new DrawingBrush(group) { Stretch = Stretch.Fill };
	}
}
