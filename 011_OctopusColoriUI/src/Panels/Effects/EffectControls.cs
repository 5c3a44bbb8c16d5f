/*
 * Lays out the editing widgets for one effect's controls, either in a wrapping panel or in a stack
 * that scrolls vertically. The constructor picks the alignment and panel type from the orientation
 * and the control count. Populate then turns each control model into its matching widget and adds
 * separators for custom effects. Slider drags and colour picks call PreviewCorrectionStateChange
 * with the clip's current correction state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Correction.Effects.Controls;
using Octopus.Colori.UI.Panels.Effects.Controls;
using Choice = Octopus.Colori.Correction.Effects.Controls.Choice;
using Slider = Octopus.Colori.Correction.Effects.Controls.Slider;

namespace Octopus.Colori.UI.Panels.Effects;

public partial class EffectControls : Border {

	private Avalonia.Controls.Panel Controls { get; }
	private IEffect Effect { get; }
	private IImageClip TargetClip { get; }
	private IActions Actions { get; }
	private Orientation SliderOrientation { get; }
	private DateTime? LastPreviewTime { get; set; }
	private static readonly Rational previewFramerate = new(30, 1);

	public EffectControls(IEffect effect, IImageClip targetClip, IActions actions, bool wrap = true, Orientation orientation = Orientation.Vertical) {
		Effect = effect;
		TargetClip = targetClip;
		Actions = actions;

		if (effect is ICustomEffect) {
			Margin = new Thickness(86, 0, 94, 0);
			MaxWidth = 640;
		}

		// Sliders run across the panel's flow: a horizontal row gets vertical sliders and a
		// vertical column gets horizontal ones. Any other orientation value throws.
		switch (orientation) {
			case Orientation.Horizontal:
				VerticalAlignment = VerticalAlignment.Stretch;
				HorizontalAlignment = HorizontalAlignment.Left;
				SliderOrientation = Orientation.Vertical;
				break;
			case Orientation.Vertical:
				VerticalAlignment = VerticalAlignment.Center;
				HorizontalAlignment = HorizontalAlignment.Stretch;
				SliderOrientation = Orientation.Horizontal;
				break;
			default:
				throw new ArgumentException();
		}

		ScrollViewer? scrollViewer = null;
		if (wrap) {
			switch (orientation) {
				case Orientation.Horizontal:
					// With fewer than 4 controls, items are 4 units apart. With more than 4, the
					// panel gets an 8-unit side margin; with 4 or fewer, it gets 112.
					Controls = new WrapPanel() {
						Orientation = orientation,
						HorizontalAlignment = HorizontalAlignment.Center,
						VerticalAlignment = VerticalAlignment,
						LineSpacing = 18,
						ItemSpacing = effect.Controls.Count < 4 ? 4 : 0,
						Margin = effect.Controls.Count > 4 ? new Thickness(8, 0) : new Thickness(112, 0)
					};
					break;
				case Orientation.Vertical:
					// The vertical layout groups controls four at a time with 16 units between
					// groups. It is capped at 1024 wide overall and 640 per column.
					Controls = new AdaptiveWrapPanel() {
						GroupSize = 4,
						GroupSpacing = 16,
						MaxWidth = 1024,
						MaxColumnWidth = 640,
						HorizontalAlignment = HorizontalAlignment.Center,
						VerticalAlignment = VerticalAlignment,
						LineSpacing = 18,
						ItemSpacing = effect.Controls.Count < 4 ? 4 : 0,
						Margin = effect.Controls.Count > 4 ? new Thickness(8, 0) : new Thickness(112, 0)
					};
					break;
				default:
					throw new ArgumentException();
			}
		} else {
			// Without wrapping, the stack sits in a ScrollViewer that scrolls only vertically, and
			// only when needed. With more than 2 controls, the stack gets a 15-unit right margin.
			Controls = new StackPanel() {
				Orientation = orientation,
				HorizontalAlignment = HorizontalAlignment,
				VerticalAlignment = VerticalAlignment,
				Spacing = effect.Controls.Count < 4 ? 4 : 0,
				Margin = new Thickness(0, 8, effect.Controls.Count > 2 ? 15 : 0, 8)
			};
			scrollViewer = new ScrollViewer() {
				Content = Controls,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch,
				Margin = new Thickness(0),
				Padding = new Thickness(0),
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto
			};
		}

		Populate();
		Child = (Control?)scrollViewer ?? Controls;
	}

	public void Repopulate() {
		// Clearing first stops widgets from the old control list from piling up beside the new
		// ones.
		Controls.Children.Clear();
		Populate();
	}

	private void Populate() {
		IControl? lastControl = null;
		foreach (var control in Effect.Controls) {
			// A separator goes between two neighbours only for a custom effect with more than 4
			// controls, and only when one of the two is a Choice. For example, with Slider,
			// Choice, Slider, one separator goes before the Choice and one after it. The first
			// control never gets one.
			if (Effect is ICustomEffect && lastControl != null) {
				if (control is not Slider || lastControl is not Slider) {
					if (control is Choice || lastControl is Choice) {
						if (Effect.Controls.Count > 4) {
							Controls.Children.Add(new ControlSeparator());
						}
					}
				}
			}
			switch (control) {
				// Gamma and Lut widgets get the effect cast to Exposure, which is null for any
				// other effect type.
				case Correction.Effects.Controls.Gamma gamma:
					Controls.Children.Add(new Panels.Effects.Controls.Gamma(Effect as Exposure, gamma, TargetClip, Actions));
					break;
				case Correction.Effects.Controls.Lut lut:
					Controls.Children.Add(new Panels.Effects.Controls.Lut(Effect as Exposure, lut, TargetClip, Actions));
					break;
				case Correction.Effects.Controls.Slider s:
					var slider = new Panels.Effects.Controls.Slider(Effect, s, TargetClip, Actions, SliderOrientation);
					slider.Dragging += (s, e) => PreviewCorrectionStateChange(TargetClip.CorrectionState);
					Controls.Children.Add(slider);
					break;
				case Correction.Effects.Controls.WhiteBalance:
					Controls.Children.Add(new Panels.Effects.Controls.WhiteBalance(Effect as Temperature, TargetClip, Actions));
					break;
				case Correction.Effects.Controls.ColorPicker p:
					var colorPicker = new Panels.Effects.Controls.ColorPicker(Effect, p, TargetClip, Actions);
					colorPicker.ColorSelected += (s, e) => PreviewCorrectionStateChange(TargetClip.CorrectionState);
					Controls.Children.Add(colorPicker);
					break;
				case Choice p:
					Controls.Children.Add(new Panels.Effects.Controls.Choice(Effect, p, TargetClip, Actions));
					break;
				// A control model with no matching widget throws and ends the loop, leaving the
				// widgets already added in place.
				default:
					throw new NotSupportedException();
			}
			lastControl = control;
		}
	}

}
