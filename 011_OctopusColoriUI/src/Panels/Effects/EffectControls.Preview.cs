using System;
using Octopus.Colori.Correction;

namespace Octopus.Colori.UI.Panels.Effects;

public partial class EffectControls {

	/// <summary>
	/// Shows a control's live value in the monitor without recording an undo step: the playback
	/// re-renders on the state's temporary change. Calls closer together than one preview frame
	/// (1/30 s) are dropped; the final value is recorded, and so rendered, when the drag ends.
	/// </summary>
	private void PreviewCorrectionStateChange(IState state) {
		var now = DateTime.UtcNow;
		if (LastPreviewTime is { } last && (now - last).TotalSeconds < 1.0 / previewFramerate.ToDouble()) {
			return;
		}
		LastPreviewTime = now;
		state.OnTemporaryChange();
	}

}
