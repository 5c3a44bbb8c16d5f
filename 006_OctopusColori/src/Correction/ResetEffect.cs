/*
 * Builds a ModifyEffect whose before values are each control's current value and whose after
 * values are its defaults. Applying it resets the effect, and reversing it restores the earlier
 * values.
 */
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Correction.Effects.Controls;

namespace Octopus.Colori.Correction;

public class ResetEffect : ModifyEffect {
	public override string Description => "Reset Effect";

	public ResetEffect(IEffect effect) : base(effect, EffectControlValues(effect), EffectControlDefaults(effect)) { }

	/// <summary>
	/// Gamma, Lut and WhiteBalance are matched first, so they are skipped even if they also fit a
	/// later case, and they keep their values on reset. Any other unlisted control type throws
	/// NotSupportedException while the change is being constructed.
	/// </summary>
	static IDictionary<IControl, object> EffectControlDefaults(IEffect effect) {
		Dictionary<IControl, object> defaults = new();

		foreach (IControl control in effect.Controls) {
			switch (control) {
				case Gamma:
				case Effects.Controls.Lut:
				case WhiteBalance:
					// ignored
					break;
				case IRangeControl range:
					defaults.Add(control, range.DefaultValue);
					break;
				case IColorControl colorPicker:
					defaults.Add(control, colorPicker.DefaultValue);
					break;
				case Choice choice:
					defaults.Add(control, choice.DefaultValue);
					break;
				default:
					throw new NotSupportedException();
			}
		}

		return defaults;
	}

	/// <summary>
	/// Skips exactly the same control types as the defaults do, so both dictionaries hold the same
	/// keys.
	/// </summary>
	static IDictionary<IControl, object> EffectControlValues(IEffect effect) {
		Dictionary<IControl, object> values = new();

		foreach (IControl control in effect.Controls) {
			switch (control) {
				case Gamma:
				case Effects.Controls.Lut:
				case WhiteBalance:
					// ignored
					break;
				case IRangeControl range:
					values.Add(control, range.Value);
					break;
				case IColorControl colorPicker:
					values.Add(control, colorPicker.Value);
					break;
				case Choice choice:
					values.Add(control, choice.Value);
					break;
				default:
					throw new NotSupportedException();
			}
		}

		return values;
	}
}
