/*
 * Checks that Actions records a Remove and a Correction as two steps, which Undo takes back newest
 * first and Redo replays oldest first.
 */
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;
using CorrectionAction = Octopus.Colori.Core.Actions.Correction;
using File = Octopus.Colori.Core.Project.File;

namespace Octopus.Colori.Tests.Core;

public class ActionsTests
{
	[Fact]
	public void RemoveAndCorrectionAreUndoneAndRedone()
	{
		var project = new File(new TestApplication(), "Untitled");
		var folder = new Folder("Shots");
		var first = new Timeline("First");
		var second = new Timeline("Second");
		project.AddItems([folder]);
		folder.AddItems([first, second]);
		var actions = new Actions();

		Assert.True(actions.Do(new Remove([first])));
		Assert.Equal([second], folder.Items);

		var exposure = second.CorrectionState.Exposure;
		var slider = (IRangeControl)exposure.ControlById("exposure")!;
		// The 0 and 1 are the slider's value before and after the change, so Undo has the old
		// value to put back.
		Assert.True(actions.Do(new CorrectionAction([second], new ModifyEffect(exposure, slider, 0, 1))));
		Assert.Equal(1, second.CorrectionState.Exposure.Ev);

		actions.Undo();
		Assert.Equal(0, second.CorrectionState.Exposure.Ev);
		// With both steps taken back, nothing is left to undo.
		actions.Undo();
		Assert.Equal(2, folder.Items.Count);
		Assert.False(actions.CanUndo);

		actions.Redo();
		Assert.Equal([second], folder.Items);
		// After one Redo, the correction still waits to be redone.
		Assert.True(actions.CanRedo);
		actions.Redo();
		Assert.Equal(1, second.CorrectionState.Exposure.Ev);

		// Undo leaves a step to redo, so Clear is seen to empty the redo side as well as the undo
		// side.
		actions.Undo();
		actions.Clear();
		Assert.False(actions.CanUndo);
		Assert.False(actions.CanRedo);
	}
}
