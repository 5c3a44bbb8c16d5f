/*
 * Lists the allowed zoom percentages. Min is 10 and Max is 1600.
 */
using System.Linq;

namespace Octopus.Colori.UI;

public static class ZoomRange
{
    /// <summary>
    /// A fresh array is built on every read, so callers cannot alter the shared list.
    /// </summary>
    public static int[] Levels => new int[] { 10, 25, 50, 75, 100, 150, 200, 400, 800, 1600 };

    public static int Min => Levels.Min();
    public static int Max => Levels.Max();
}
