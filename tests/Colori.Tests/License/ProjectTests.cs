/*
 * Carries media through the shared ProgramFixture from import to publish. Each test makes its own
 * project on the fixture's application, imports from the fixture's media folder, and checks what
 * the licence, the project and the publisher report. The licence, the action history, grading,
 * publishing, probing and colour reading all come from the fixture, so tests share its state but
 * each uses its own project name and output folder. One test saves a graded, retimed clip to a
 * project file and reopens it, comparing item by item; the publish theory checks each image
 * codec's size and colour.
 */
using Octopus.Colori.Authentication;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Core.Publish;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects.Library;
using Project = Octopus.Colori.Core.Project;
using State = Octopus.Colori.Core.Publish.State;
using OpenTK.Mathematics;
using VideoMetadata = Octopus.Colori.Core.IO.Video.Metadata;
using ImageMetadata = Octopus.Colori.Core.IO.Image.Metadata;

namespace Octopus.Colori.Tests.License;

/// <summary>
/// Importing media into a project, saving and opening it, and publishing corrected pictures,
/// through the licence, Core and Media as the program joins them.
/// </summary>
public class ProjectTests(ProgramFixture program) : IClassFixture<ProgramFixture>
{
	[Fact]
	public void ImportedClipsValidateWithTheirMetadata()
	{
		// Later asserts index clips by this order, so it must match the order Import returns.
		var names = new[] { "still.png", "h264.mp4", "tone.wav", "still.jpg", "still.tiff" };
		var paths = names.Select(n => new Uri(program.Media.Path(n))).ToList();
		// Except leaves every path CanImport did not accept, so an empty result means each of the
		// five is importable.
		Assert.Empty(paths.Except(Clip.CanImport(program.License, paths)));
		var project = new Project.File(program.Application, "Import");
		var clips = program.Import(project, names);

		var image = Assert.IsType<ImageClip>(clips[0]);
		var still = Assert.IsType<ImageMetadata>(image.Metadata);
		Assert.Equal((Container.Png, Codec.Png, new Vector2i(320, 240)), (image.Container, still.Codec, still.Dimensions));
		// Two seconds at 25 fps gives the expected 50 frames.
		var video = Assert.IsType<VideoMetadata>(Assert.IsType<VideoClip>(clips[1]).Metadata);
		Assert.Equal((Codec.H264, new Vector2i(320, 240), new Rational(25, 1), 50UL), (video.Codec, video.Dimensions, video.Framerate, video.DurationFrames));
		Assert.Equal((true, Codec.AAC, 48000, 2), (video.HasAudio, video.AudioCodec, video.SampleRate, video.ChannelCount));
		// A WAV with no picture still comes back as a VideoClip with video metadata, so sound-only
		// media is checked through HasAudio and the audio fields.
		var audio = Assert.IsType<VideoMetadata>(Assert.IsType<VideoClip>(clips[2]).Metadata);
		Assert.Equal((Container.Wav, true, Codec.LPCM, 44100, 2), (clips[2].Container, audio.HasAudio, audio.AudioCodec, audio.SampleRate, audio.ChannelCount));
		// JPEG through Skia, TIFF through the native reader.
		Assert.Equal([Codec.Jpeg, Codec.Tiff], clips.Skip(3).Select(c => Assert.IsType<ImageMetadata>(Assert.IsType<ImageClip>(c).Metadata).Codec));
	}

	[Fact]
	public void UnsupportedFileIsRefused()
	{
		// The file is written at test time, so the refusal comes from its contents and not from a
		// missing file.
		var path = program.Media.Path("notes.txt");
		System.IO.File.WriteAllText(path, "not media");
		Assert.Empty(Clip.CanImport(program.License, [new Uri(path)]));
		Assert.Null(Clip.Import(program.License, path, out var error));
		Assert.Equal(Error.UnsupportedFormat, error);
		var project = new Project.File(program.Application, "Refused");
		// Done through the action history, the import reports failure and adds nothing, which
		// leaves the project empty.
		Assert.False(new Actions().Do(new Import(program.License, project, [new Uri(path)], new RecentImports())));
		Assert.Empty(project.Items);
	}

	[Fact]
	public void ProjectIsSavedAndOpenedWithTheSameItems()
	{
		var project = new Project.File(program.Application, "Untitled");
		var (folder, timeline) = (new Project.Folder("Shots"), new Timeline("Edit"));
		project.AddItems([folder, timeline]);
		// Importing into the folder rather than the project puts the clip one level down, where
		// the reopened check finds it as the single child of Items[0].
		var clip = (VideoClip)program.Import(folder, "grey.mp4").Single();
		program.Grade(clip);
		var vignette = program.License.Correction.EffectLibrary.Entries.OfType<Preset>().Single(p => p.Name == "Vignette");
		// Single throws unless the library holds exactly one preset named Vignette; the effect
		// shares the licence's effect cache.
		program.Change(clip, new AddEffects(new PresetPromptEffect(vignette, program.License.Correction.EffectCache), "Add"));
		// Retiming to 25/2 sets a rate that must survive the save as the clip's PlaybackRate.
		Assert.True(program.Actions.Do(new Retime([clip], new Rational(25, 2))));
		Assert.True(project.HasUnsavedChanges);
		var path = new Uri(Path.Combine(program.Folder("projects"), "Graded.colori-proj"));
		// After saving, the project takes the file name without its extension and its unsaved flag
		// is cleared.
		project.Save(path, program.License.Correction.EffectCache);
		Assert.Equal(("Graded", false), (project.Name, project.HasUnsavedChanges));

		// The test waits for the reopened clip's metadata before reading Status.
		var opened = new Project.File(program.Application, path, program.License);
		Assert.Equal(project.Items.Select(i => (i.GetType(), i.Guid, i.Name)), opened.Items.Select(i => (i.GetType(), i.Guid, i.Name)));
		var reopened = Assert.IsType<VideoClip>(Assert.IsType<Project.Folder>(opened.Items[0]).Items.Single());
		reopened.WaitForMetadata();
		Assert.Equal((clip.Guid, clip.DiskPath, ClipStatus.Ok, new Rational(25, 2)), (reopened.Guid, reopened.DiskPath, reopened.Status, reopened.PlaybackRate));
		var state = reopened.CorrectionState;
		// The grade's values, one stop of exposure and a temperature offset of 60, come back from
		// the file rather than as defaults.
		Assert.Equal((1f, 60f), (state.Exposure.Ev, state.Temperature.TemperatureOffset));
		var effect = Assert.IsType<PresetPromptEffect>(state.Effects.Single());
		// The source is compared with the original clip's first effect, so the preset keeps its
		// source after reopening, not only its name.
		Assert.Equal(("Vignette", clip.CorrectionState.Effects[0].Source!.Value.Source), (effect.Name, effect.Source!.Value.Source));
	}

	[Theory]
	[InlineData(Codec.Png, ".png")]
	[InlineData(Codec.Jpeg, ".jpeg")]
	[InlineData(Codec.WebP, ".webp")]
	public async Task CorrectedImagePublishesResized(Codec codec, string extension)
	{
		var project = new Project.File(program.Application, "Publish");
		var clip = program.Import(project, "grey.png").Single();
		program.Grade(clip);
		// ScaleToWidth at 160 keeps the aspect, so the output is checked at 160 by 120; the
		// trailing slash makes the Uri name a folder.
		var configuration = new PublishConfiguration { ImageCodec = codec, ImageOutputFolder = new Uri(program.Folder("images-" + codec) + "/"), Resize = Resize.ScaleToWidth, ResizeWidth = 160 };

		var publisher = await program.Publish(new Anonymous(), configuration, null, clip);
		Assert.Equal(State.Completed, clip.PublishState);
		// The output keeps the source's base name with the extension the inline data pairs with
		// each codec.
		var output = Path.Combine(configuration.ImageOutputFolder.LocalPath, "grey" + extension);
		var stream = Assert.Single(program.Probe(output));
		Assert.Equal((160, 120), (stream.GetProperty("width").GetInt32(), stream.GetProperty("height").GetInt32()));

		// Mid grey a stop brighter and warmer: green as the sRGB maths gives it, red above it and blue below.
		var published = ProgramFixture.Mean(program.Rgb(output));
		// Y is the green mean, X red and Z blue; red and blue must each differ from green by more
		// than 8 levels, and the message prints all three on failure.
		Assert.True(published.Y is > 165 and < 185 && published.X > published.Y + 8 && published.Z < published.Y - 8, $"{published.X} {published.Y} {published.Z}");
	}
}
