using Octopus.Colori.Authentication;
using Octopus.Colori.Core;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Correction.Effects.Library;
using Project = Octopus.Colori.Core.Project;
using State = Octopus.Colori.Core.Publish.State;

namespace Octopus.Colori.Tests.License;

/// <summary>
/// Effects from the library and from files, correction states between clips, and LUTs, through the
/// licence's Correction as the effect panels and commands use it.
/// </summary>
public class EffectTests(ProgramFixture program) : IClassFixture<ProgramFixture>
{
	ICorrection Correction => program.License.Correction;

	/// <summary>
	/// The library's preset, as the effects panel adds it.
	/// </summary>
	PresetPromptEffect Preset(string name) =>
		new(Correction.EffectLibrary.Entries.OfType<Preset>().Single(p => p.Name == name), Correction.EffectCache);

	/// <summary>
	/// The clip published to PNG in a folder of its own, read back as RGB.
	/// </summary>
	async Task<byte[]> Published(Project.Clip clip, string folder)
	{
		var configuration = new PublishConfiguration { ImageOutputFolder = new Uri(program.Folder(folder) + "/") };
		await program.Publish(new Anonymous(), configuration, null, clip);
		Assert.Equal(State.Completed, clip.PublishState);
		return program.Rgb(Path.Combine(configuration.ImageOutputFolder.LocalPath, Path.ChangeExtension(clip.Name, ".png")));
	}

	[Fact]
	public async Task LibraryPresetAndImportedEffectChangeThePublishedPicture()
	{
		Assert.Equal(["Black and White", "Vignette"], Correction.EffectLibrary.Entries.OfType<Preset>().Select(p => p.Name).Order());
		var project = new Project.File(program.Application, "Effects");
		var (colour, grey) = (program.Import(project, "still.png").Single(), program.Import(project, "grey.png").Single());

		program.Change(colour, new AddEffects(Preset("Black and White"), "Add"));
		var rgb = await Published(colour, "black-and-white");
		for (var i = 0; i < rgb.Length; i += 3)
			Assert.True(Math.Abs(rgb[i] - rgb[i + 1]) <= 2 && Math.Abs(rgb[i + 1] - rgb[i + 2]) <= 2, $"pixel {i / 3}: {rgb[i]} {rgb[i + 1]} {rgb[i + 2]}");

		// A .colori-effect file, as Export writes it and Import Effect reads it.
		var file = new Uri(Path.Combine(program.Folder("effects"), "Vignette.colori-effect"));
		Entry.Serialise(Preset("Vignette"), file, ControlValueSerialization.None);
		program.Change(grey, new AddEffects(new PromptEffect(new Entry(file), Correction.EffectCache), "Add"));
		rgb = await Published(grey, "vignette");
		// Mid grey stays in the middle and darkens into the corners.
		Assert.InRange(rgb[(120 * 320 + 160) * 3], 126, 130);
		Assert.InRange(rgb[0], 0, 90);
	}

	[Fact]
	public void EffectIsExportedAndReadBack()
	{
		var effect = Preset("Vignette");
		program.Change(program.Import(new Project.File(program.Application, "Export"), "grey.png").Single(), new AddEffects(effect, "Add"));
		((IRangeControl)effect.ControlById("amount")!).Value = 0.9f;
		var file = new Uri(Path.Combine(program.Folder("export"), "Strong Vignette.colori-effect"));
		Entry.Serialise(effect, file, ControlValueSerialization.AsInitialValue, "Strong Vignette");

		var entry = new Favorite(file);
		Assert.Equal(("Strong Vignette", effect.Prompt, effect.Source!.Value.Source), (entry.Name, entry.Prompt, entry.Source!.Value.Source));
		var read = new PromptEffect(entry, Correction.EffectCache);
		Assert.Equal("Strong Vignette", read.Name);
		Assert.Equal([0.9f, 0.4f], read.Controls.Cast<IRangeControl>().Select(c => c.Value));
		Assert.Equal(0.6f, ((IRangeControl)read.ControlById("amount")!).DefaultValue);

		// Export as Preset carries the moved value as both initial and default value.
		var presetFile = new Uri(Path.Combine(program.Folder("export"), "Vignette.preset-effect"));
		Entry.Serialise(effect, presetFile, ControlValueSerialization.All);
		var amount = (IRangeControl)new PresetPromptEffect(new Preset(presetFile), Correction.EffectCache).ControlById("amount")!;
		Assert.Equal((0.9f, 0.9f), (amount.Value, amount.DefaultValue));
	}

	[Fact]
	public void FavouritesOfOneNameKeepTheirOwnFiles()
	{
		// Two prompts whose effects came back under the same name, starred one after the other.
		var favorites = Correction.EffectFavorites;
		var source = Preset("Vignette").Source;
		var (first, second) = (new PromptEffect("Warm", "warm it", source, []), new PromptEffect("Warm", "warm it more", source, []));
		Assert.True(favorites.Add(first));
		Assert.True(favorites.Add(second));
		var kept = favorites.Entries[second.Prompt].Path;
		Assert.True(favorites.Remove(first));
		Assert.Equal("warm it more", new Favorite(kept).Prompt);
	}

	[Fact]
	public void CorrectionStateIsCopiedPastedAndReset()
	{
		var project = new Project.File(program.Application, "States");
		var (from, to) = (program.Import(project, "grey.png").Single(), program.Import(project, "still.png").Single());
		program.Grade(from);
		program.Change(from, new AddEffects(Preset("Black and White"), "Add"));

		// Copy holds a clone of the state; Paste applies it to the other clip.
		var copied = from.CorrectionState.Clone();
		program.Change(to, new PasteState(copied));
		var state = to.CorrectionState;
		Assert.Equal((1f, 60f, "Black and White"), (state.Exposure.Ev, state.Temperature.TemperatureOffset, state.Effects.Single().Name));
		program.Slide(from, from.CorrectionState.Exposure, "exposure", 2);
		Assert.Equal(1f, to.CorrectionState.Exposure.Ev);

		program.Change(to, new ResetState());
		Assert.False(to.CorrectionState.HasChanges);
		Assert.Empty(to.CorrectionState.Effects);
		program.Actions.Undo();
		Assert.Equal((1f, 1), (to.CorrectionState.Exposure.Ev, to.CorrectionState.Effects.Count));
	}

	[Fact]
	public async Task LutFromOneClipGivesAnotherTheSameResult()
	{
		// A movie, whose Rec. 709 gamma is the one the LUT is baked in when the state sets none, smooth
		// so that its colours decode inside the cube's 0 to 1, and a grade that keeps them there. The
		// colours and the seed are fixed: by default the source picks random ones on every run.
		var project = new Project.File(program.Application, "Lut");
		program.Media.Ffmpeg("-f lavfi -i gradients=s=320x240:r=25:d=1:c0=steelblue:c1=tan:seed=1 -c:v libx264 -pix_fmt yuv420p gradients.mp4");
		var (graded, other) = (program.Import(project, "gradients.mp4").Single(), program.Import(project, "gradients.mp4").Single());
		program.Slide(graded, graded.CorrectionState.Exposure, "exposure", -1);
		program.Slide(graded, graded.CorrectionState.Temperature, "temperature", 60);

		// Create LUT, then Change LUT to the custom file on the other clip.
		var queue = program.Application.ComputeContext.DefaultQueue;
		var lut = Correction.CreateLut("Grade", graded.CorrectionState, queue, 33);
		Assert.Equal(Error.None, lut.Error);
		var cube = new Uri(Path.Combine(program.Folder("lut"), "Grade.cube"));
		using (lut.Value)
			Assert.Equal(Error.None, lut.Value.Serialize(cube, queue));
		program.Change(other, new ChangeLut(Lut.Custom, cube));

		var frames = new List<byte[]>();
		foreach (var (clip, folder) in new[] { (graded, "lut-graded"), (other, "lut-applied") })
		{
			var configuration = new PublishConfiguration { VideoCodec = Codec.ProRes422HQ, AudioCodec = Codec.LPCM, VideoOutputFolder = new Uri(program.Folder(folder) + "/") };
			await program.Publish(new Anonymous(), configuration, null, clip);
			Assert.Equal(State.Completed, clip.PublishState);
			frames.Add(program.Rgb(Path.Combine(configuration.VideoOutputFolder.LocalPath, "gradients.mov"), 10));
		}
		var difference = frames[0].Zip(frames[1]).Max(p => Math.Abs(p.First - p.Second));
		Assert.True(difference <= 5, $"largest difference {difference}");
	}
}
