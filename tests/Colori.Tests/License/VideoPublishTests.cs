using System.Text.Json;
using Octopus.Colori.Authentication;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Publish;
using Project = Octopus.Colori.Core.Project;
using State = Octopus.Colori.Core.Publish.State;

namespace Octopus.Colori.Tests.License;

/// <summary>
/// Publishing corrected movies in the formats every user may write, stopping a publish, and slow
/// motion.
/// </summary>
public class VideoPublishTests(ProgramFixture program) : IClassFixture<ProgramFixture>
{
	(Project.VideoClip, PublishConfiguration) Graded(string name)
	{
		var clip = (Project.VideoClip)program.Import(new Project.File(program.Application, name), "grey.mp4").Single();
		program.Grade(clip);
		return (clip, new PublishConfiguration { VideoCodec = Codec.ProRes422HQ, VideoContainer = Container.Mov, AudioCodec = Codec.LPCM, VideoOutputFolder = new Uri(program.Folder(name) + "/") });
	}

	static string Output(PublishConfiguration configuration, string file) => Path.Combine(configuration.VideoOutputFolder.LocalPath, file);

	/// <summary>
	/// The streams of a published movie: video codec, size, rate and frame count, then audio codec,
	/// sample rate and channels.
	/// </summary>
	public static void AssertStreams(ProgramFixture program, string path, string video, int width, int height, string rate, int frames, string audio, int sampleRate)
	{
		var streams = program.Probe(path);
		var (v, a) = (Stream(streams, "video"), Stream(streams, "audio"));
		Assert.Equal((video, width, height, rate, $"{frames}"),
			(v.GetProperty("codec_name").GetString(), v.GetProperty("width").GetInt32(), v.GetProperty("height").GetInt32(), v.GetProperty("r_frame_rate").GetString(), v.GetProperty("nb_read_frames").GetString()));
		Assert.StartsWith(audio, a.GetProperty("codec_name").GetString());
		Assert.Equal(($"{sampleRate}", 2), (a.GetProperty("sample_rate").GetString(), a.GetProperty("channels").GetInt32()));
	}

	public static JsonElement Stream(JsonElement[] streams, string type) => streams.Single(s => s.GetProperty("codec_type").GetString() == type);

	/// <summary>
	/// Mid grey a stop brighter and warmer, as in the image publish.
	/// </summary>
	public static void AssertGraded(ProgramFixture program, string path, int frame)
	{
		var mean = ProgramFixture.Mean(program.Rgb(path, frame));
		Assert.True(mean.Y is > 160 and < 190 && mean.X > mean.Y + 8 && mean.Z < mean.Y - 8, $"{mean.X} {mean.Y} {mean.Z}");
	}

	[Fact]
	public async Task CorrectedVideoPublishesAsProResMovWithLpcm()
	{
		var (clip, configuration) = Graded("prores");
		await program.Publish(new Anonymous(), configuration, null, clip);
		Assert.Equal(State.Completed, clip.PublishState);
		AssertStreams(program, Output(configuration, "grey.mov"), "prores", 320, 240, "25/1", 50, "pcm_", 48000);
		AssertGraded(program, Output(configuration, "grey.mov"), 25);
	}

	[Fact]
	public async Task StopAbortsARunningPublish()
	{
		var (clip, configuration) = Graded("stop");
		var (aborted, failed) = (false, "");
		var publisher = await program.Publish(new Anonymous(), configuration, p =>
		{
			// The Stop button, pressed once the first frame is out.
			p.ItemProgressed += (_, e) => { if (e.Item2.Percent > 0) p.Abort(); };
			p.Aborted += (_, _) => aborted = true;
			p.ItemFailed += (_, e) => failed = e.Item2;
		}, clip);
		Assert.True(aborted);
		Assert.Contains("Publish was cancelled", failed);
		Assert.Equal((State.Failed, State.Idle, false), (clip.PublishState, publisher.State, publisher.IsAborting));
		// The partial movie is finalised, so what was written before the stop plays.
		var video = Stream(program.Probe(Output(configuration, "grey.mov")), "video");
		Assert.InRange(int.Parse(video.GetProperty("nb_read_frames").GetString()!), 1, 49);
	}

	[Fact]
	public async Task RetimedClipPublishesAtTheNewRate()
	{
		var (clip, configuration) = Graded("slow");
		Assert.True(program.Actions.Do(new Retime([clip], new Rational(25, 2))));
		await program.Publish(new Anonymous(), configuration, null, clip);
		Assert.Equal(State.Completed, clip.PublishState);
		// Every frame, shown half as fast, with the sound slowed to match.
		AssertStreams(program, Output(configuration, "grey.mov"), "prores", 320, 240, "25/2", 50, "pcm_", 24000);
	}

	[Fact]
	public void RetimedClipPlaysItsSoundSlower()
	{
		var (clip, _) = Graded("slow-sound");
		using var audio = Octopus.Colori.Audio.SoundFlow.Context.CreateContext();
		using var playback = new AudioPlayback(audio);
		Assert.Equal(Error.None, playback.Open(clip, program.License));
		const System.Reflection.BindingFlags hidden = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
		object Stream() => typeof(AudioPlayback).GetProperty("Stream", hidden)!.GetValue(playback)!;
		float Speed() => ((Octopus.Colori.Audio.IStream)Stream()).PlaybackSpeed;

		// 25 fps shown at 12.5 plays its sound at half speed, whether retimed before or after the stream exists.
		Assert.True(program.Actions.Do(new Retime([clip], new Rational(25, 2))));
		playback.Prime();
		Assert.Equal(0.5f, Speed(), 3);
		// The stretcher reads 8192 stereo frames at once; the stream holds them, so none is silence.
		var stream = Stream();
		var provider = (SoundFlow.Interfaces.ISoundDataProvider)stream.GetType().GetProperty("AudioProvider", hidden)!.GetValue(stream)!;
		Assert.Equal(8192 * 2, provider.ReadBytes(new float[8192 * 2]));
		Assert.True(program.Actions.Do(new Retime([clip], new Rational(25, 4))));
		Assert.Equal(0.25f, Speed(), 3);
	}
}
