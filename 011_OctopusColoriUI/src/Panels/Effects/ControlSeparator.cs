/*
 * Draws a thin horizontal rule between effect controls: a border half a unit high, with rounded
 * ends and a translucent grey fill.
 */
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Correction.Effects.Controls;
using Octopus.Colori.UI.Panels.Effects.Controls;
using Slider = Octopus.Colori.UI.Panels.Effects.Controls.Slider;
using Avalonia.Layout;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI.Panels.Effects;

public class ControlSeparator : Border {

	public ControlSeparator(Thickness? margin = null) {
		// With no margin given, it gets 8 units above and below and none at the sides.
		Margin = margin ?? new Thickness(0, 8);
		Height = 0.5;
		CornerRadius = new CornerRadius(0.25);
		Background = new Color4(128, 128, 128, 48).ToAvaloniaBrush();
	}

}
