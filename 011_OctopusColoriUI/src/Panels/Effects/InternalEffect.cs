/*
 * Presents a built-in correction effect as a rounded, padded card whose background follows the
 * theme's text-box colour, holding a vertical, wrapping set of controls that edit that effect on
 * the target clip.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.UI.Commands;
using Octopus.Colori.Correction;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Octopus.Colori.Core.Share;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Correction.Effects.Library;

namespace Octopus.Colori.UI.Panels.Effects {
	public class InternalEffect : EffectBase {
		public InternalEffect(Correction.InternalEffect effect, IImageClip targetClip, IActions actions) : base(effect) {
			this.CornerRadius = new CornerRadius(8);
			this.Padding = new Thickness(8);
			this.Background = App.Instance.Theme.TextBoxBackground.ToAvaloniaBrush();
			// Re-reads the brush whenever the app theme changes, so the card keeps matching text
			// boxes.
			App.Instance.ThemeChanged += (s, e) => {
				this.Background = App.Instance.Theme.TextBoxBackground.ToAvaloniaBrush();
			};

			var controls = new EffectControls(effect, targetClip, actions, wrap: true, Orientation.Vertical);
			this.Child = controls;
			// The same control set is both the card's child and the Controls property.
			this.Controls = controls;
		}
	}
}
