/*
 * Common contract for pickers: a settable nullable selected color and a ColorPicked event.
 */
using Avalonia.Controls;
using OpenTK.Mathematics;
using System;
using System.Buffers;

namespace Octopus.Colori.UI;

public interface IColorPicker
{
    event EventHandler<Color4> ColorPicked;

    Color4? SelectedColor { get; set; }
}
