/*
 * Fits as many columns as the width allows and deals whole groups of children into them.
 * MeasureOverride and ArrangeOverride recompute the same column count, width and child-to-column
 * mapping from the size each receives, then stack children with spacing only between items.
 */
using Avalonia;
using Avalonia.Controls;

namespace Octopus.Colori.UI;

/// <summary>
/// Lays its children out top to bottom in groups of GroupSize, as many columns side by side as
/// fit in the width given (each at most MaxColumnWidth wide), GroupSpacing apart.
/// </summary>
public class AdaptiveWrapPanel : Panel
{
	public int GroupSize { get; set; } = 4;
	public double GroupSpacing { get; set; }
	public double MaxColumnWidth { get; set; } = double.PositiveInfinity;
	public double LineSpacing { get; set; }
	public double ItemSpacing { get; set; }

	private int Columns(double width)
	{
		// There is at least one group even with no children, and the column count is clamped to
		// the number of groups. With width 500, spacing 20 and a maximum of 150, ceil(520 / 170)
		// gives 4, clamped to the group count.
		var groups = Math.Max(1, (Children.Count + GroupSize - 1) / GroupSize);
		var fit = double.IsInfinity(width) || double.IsInfinity(MaxColumnWidth) ? groups : (int)Math.Ceiling((width + GroupSpacing) / (MaxColumnWidth + GroupSpacing));
		return Math.Clamp(fit, 1, groups);
	}

	/// <summary>
	/// Rounding up in Columns can make columns narrower than the maximum: in the example above,
	/// each is min(150, (500 − 60) / 4) = 110.
	/// </summary>
	private double ColumnWidth(double width, int columns)
		=> double.IsInfinity(width) ? MaxColumnWidth : Math.Min(MaxColumnWidth, (width - GroupSpacing * (columns - 1)) / columns);

	/// <summary>
	/// The column each child falls in: whole groups, spread evenly over the columns.
	/// </summary>
	private int ColumnOf(int index, int columns)
	{
		// With 10 children in groups of 4 there are 3 groups. Two columns take 2 groups each, so
		// child 9 falls in column 9 / 4 / 2 = 1.
		var groups = Math.Max(1, (Children.Count + GroupSize - 1) / GroupSize);
		var groupsPerColumn = (groups + columns - 1) / columns;
		return index / GroupSize / groupsPerColumn;
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		var columns = Columns(availableSize.Width);
		var width = ColumnWidth(availableSize.Width, columns);
		var heights = new double[columns];
		double widest = 0;
		for (int i = 0; i < Children.Count; i++)
		{
			var child = Children[i];
			child.Measure(new Size(width, double.PositiveInfinity));
			var column = ColumnOf(i, columns);
			// Spacing is added only between children in a column, never above the first one.
			heights[column] += child.DesiredSize.Height + (heights[column] > 0 ? LineSpacing + ItemSpacing : 0);
			widest = Math.Max(widest, child.DesiredSize.Width);
		}
		// With unbounded width, the widest child's desired width stands in for the column width.
		var columnWidth = double.IsInfinity(width) ? widest : width;
		return new Size(columnWidth * columns + GroupSpacing * (columns - 1), heights.DefaultIfEmpty().Max());
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		var columns = Columns(finalSize.Width);
		var width = ColumnWidth(finalSize.Width, columns);
		var y = new double[columns];
		for (int i = 0; i < Children.Count; i++)
		{
			var child = Children[i];
			var column = ColumnOf(i, columns);
			if (y[column] > 0)
			{
				y[column] += LineSpacing + ItemSpacing;
			}
			// Heights come from the last measure, but columns are recomputed from the final width.
			child.Arrange(new Rect(column * (width + GroupSpacing), y[column], width, child.DesiredSize.Height));
			y[column] += child.DesiredSize.Height;
		}
		return finalSize;
	}
}
