/*
 * Records an undoable change to effect controls as two dictionaries keyed by control, holding the
 * values before and after. Apply writes the after values onto the controls, and Reverse returns a
 * change with the two dictionaries swapped.
 */
using OpenTK.Mathematics;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Correction.Effects.Controls;

namespace Octopus.Colori.Correction;

public class ModifyEffect : IStateChange {
	public virtual string Description => "Modify Effect";
	public IEffect Effect { get; private set; }
	public IDictionary<IControl, object> OldValues { get; private set; }
	public IDictionary<IControl, object> Values { get; private set; }
	/// <summary>
	/// Union of both dictionaries' keys, rebuilt on every read.
	/// </summary>
	public HashSet<IControl> AffectedControls {
		get {
			HashSet<IControl> controls = new(OldValues.Keys);
			controls.UnionWith(Values.Keys);
			return controls;
		}
	}

	public ModifyEffect(IEffect effect, IRangeControl control, float oldValue, float value) {
		Effect = effect;
		OldValues = new Dictionary<IControl, object> { { control, oldValue } };
		Values = new Dictionary<IControl, object> { { control, value } };
	}

	public ModifyEffect(IEffect effect, IOptionControl<int> control, int oldValue, int value) {
		Effect = effect;
		OldValues = new Dictionary<IControl, object> { { control, oldValue } };
		Values = new Dictionary<IControl, object> { { control, value } };
	}

	public ModifyEffect(IEffect effect, IColorControl control, Color4 oldValue, Color4 value) {
		Effect = effect;
		OldValues = new Dictionary<IControl, object> { { control, oldValue } };
		Values = new Dictionary<IControl, object> { { control, value } };
	}

	public ModifyEffect(IEffect effect, IDictionary<IControl, object> oldValues, IDictionary<IControl, object> values) {
		Effect = effect;
		OldValues = oldValues;
		Values = values;
	}

	/// <summary>
	/// Values are written straight onto the controls, and the state argument is not used. Only
	/// range controls, ColorPicker and Choice are accepted. Any other control throws
	/// NotSupportedException, by which point earlier entries have already been set.
	/// </summary>
	public void Apply(IState state) {
		foreach (KeyValuePair<IControl, object> pair in Values) {
			IControl control = pair.Key;

			switch (control) {
				case IRangeControl:
				case ColorPicker:
				case Choice:
					pair.Key.SetValue(pair.Value);
					break;
				default:
					throw new NotSupportedException();
			}
		}
	}

	/// <summary>
	/// The swapped dictionaries are passed as they are, without copying, so the reverse change
	/// shares them with this one.
	/// </summary>
	public IStateChange Reverse(in IState state) => new ModifyEffect(Effect, Values, OldValues);
	IStateChange IStateChange.Reverse(in IState state) => Reverse(in state);
}
