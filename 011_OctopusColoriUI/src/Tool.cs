/*
 * A titled toolbar item whose transparent background still receives pointer input.
 */
using Avalonia.Controls;
using Avalonia.Media;
namespace Octopus.Colori.UI;

public class Tool : Border
{
    public string Title { get; protected set; }

    public Tool(string title) : base()
    {
        Title = title;

        Background = Brushes.Transparent;
    }
}
