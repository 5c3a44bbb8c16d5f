/*
 * Holds correction settings: a gamma override, a LUT, exposure, temperature and an ordered list of
 * custom effects. Changes go through ApplyChange, which applies an IStateChange and then raises
 * StateChanged. OnTemporaryChange signals transient edits without a change object. Clone and Paste
 * deep-copy the effects, exposure and temperature, so a snapshot never shares them with a live
 * state.
 */
using DotNext.Collections.Generic;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction.Effects;

namespace Octopus.Colori.Correction;

public class State : IState {
	public bool Enabled { get; set; }
	public GammaSpace? ExplicitGammaSpace { get; set; }
	public Lut Lut { get; set; }
	public Uri? CustomLutPath { get; set; }
	public Exposure Exposure { get; private set; }
	public Temperature Temperature { get; private set; }
	public event EventHandler<IStateChange>? StateChanged;
	public event EventHandler? TemporaryStateChanged;
	/// <summary>
	/// An effect is active only when it is not bypassed, has source, and is not blacklisted.
	/// </summary>
	public IReadOnlyList<ICustomEffect> ActiveEffects => Effects.Where(e => !e.Bypass && e.Source is not null && !e.Blacklist).ToList().AsReadOnly();
	public IList<ICustomEffect> Effects { get; private set; }
	public bool HasActiveEffects => Effects.Any(e => !e.Bypass && !e.Blacklist && e.Source is not null);
	/// <summary>
	/// Enabled and CustomLutPath do not count as changes.
	/// </summary>
	public bool HasChanges => Lut != Lut.None || ExplicitGammaSpace is not null || HasActiveEffects || !Exposure.IsDefaults || !Temperature.IsDefaults;

	public string Description {
		get {
			if (!HasChanges)
				return "None";

			string description = "";

			if (Lut != Lut.None)
				description += "LUT";

			// Lists every non-bypassed effect by name, including blacklisted or sourceless ones,
			// after 'LUT' when a LUT is set. A LUT plus 'Warm' and a bypassed 'Grain' gives 'LUT,
			// Warm'. A state changed only in exposure or temperature gives an empty string.
			foreach (ICustomEffect custom in Effects) {
				if (custom is { Bypass: false }) {
					if (description.Length > 0)
						description += ", ";

					description += custom.Name;
				}
			}

			return description;
		}
	}

	public State() {
		Exposure = new Exposure();
		Temperature = new Temperature();
		Effects = new List<ICustomEffect>();
		Lut = Lut.None;
		Enabled = true;
	}

	public State(SerializableCorrectionState serializable, IEffectCache effectCache) {
		Exposure = serializable.Exposure is not null ? new Exposure(serializable.Exposure) : new Exposure();
		Temperature = serializable.Temperature is not null ? new Temperature(serializable.Temperature) : new Temperature();
		Effects = new List<ICustomEffect>();
		Lut = serializable.Lut;
		CustomLutPath = serializable.CustomLutPath;
		ExplicitGammaSpace = serializable.ExplicitGammaSpace;
		Enabled = true;
		// Only SerializableCustomEffect entries are restored, and any that fail to instantiate are
		// dropped.
		serializable.Effects?.OfType<SerializableCustomEffect>().ForEach(serializableCustomEffect => {
			ICustomEffect? effect = serializableCustomEffect.Instance(effectCache);

			if (effect is not null)
				Effects.Add(effect);
		});
	}

	public void ApplyChange(IStateChange change) {
		change.Apply(this);
		StateChanged?.Invoke(this, change);
	}

	public void OnTemporaryChange() => TemporaryStateChanged?.Invoke(this, EventArgs.Empty);

	public IState Clone() {
		// The memberwise copy shares every reference. That is why event subscribers are cleared
		// and the mutable parts are cloned below.
		State state = (State)MemberwiseClone();
		state.StateChanged = null;
		state.TemporaryStateChanged = null;
		state.Effects = Effects.Select(effect => (ICustomEffect)effect.Clone()).ToList();
		state.Exposure = (Exposure)Exposure.Clone();
		state.Temperature = (Temperature)Temperature.Clone();
		return state;
	}

	public void Reset() {
		Enabled = true;
		ExplicitGammaSpace = null;
		Lut = Lut.None;
		CustomLutPath = null;
		Exposure = new Exposure();
		Temperature = new Temperature();
		Effects = new List<ICustomEffect>();
	}

	public void Paste(IState from) {
		Enabled = from.Enabled;
		ExplicitGammaSpace = from.ExplicitGammaSpace;
		Lut = from.Lut;
		CustomLutPath = from.CustomLutPath;
		// Clones rather than shares the source's effects, exposure and temperature, so the same
		// snapshot can be pasted again unchanged.
		Effects = from.Effects.Select(effect => (ICustomEffect)effect.Clone()).ToList();
		Exposure = (Exposure)from.Exposure.Clone();
		Temperature = (Temperature)from.Temperature.Clone();
	}
}
