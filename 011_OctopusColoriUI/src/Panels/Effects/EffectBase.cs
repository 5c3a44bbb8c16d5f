/*
 * Base for effect panels: it holds the effect being edited and a factory that picks the panel
 * class from the effect's runtime type.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Octopus.Colori.Correction;
using IEffect = Octopus.Colori.Correction.IEffect;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.UI.Panels.Effects.Controls;
using SkiaSharp;
using Avalonia.Media.Immutable;
using Color = OpenTK.Mathematics.Color4;
using Octopus.Colori.Core.Maths;
using Avalonia;

namespace Octopus.Colori.UI.Panels.Effects;

public abstract class EffectBase : Border {

	public IEffect Effect { get; private set; }
	public EffectControls Controls { get; protected set; }

	protected EffectBase(IEffect effect) {
		Effect = effect;
	}

	public static EffectBase? CreateFromCorrection(
		IEffect effect,
		IImageClip targetClip,
		IActions actions,
		IAppSession session,
		EffectFavorites favorites
	) {
		// Prompt effects also get the session and favorites, while internal effects need only the
		// clip and actions. Any other effect type returns null, so callers must handle the case
		// where no panel is made.
		switch (effect) {
			case Correction.PromptEffect promptEffect:
				return new PromptEffect(promptEffect, targetClip, actions, session, favorites);
			case Correction.InternalEffect internalEffect:
				return new InternalEffect(internalEffect, targetClip, actions);
			default:
				return null;
		}
	}

}
