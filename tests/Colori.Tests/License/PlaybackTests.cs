/*
 * Plays imported movies through VideoPlayback until it reaches PausedEnd, with callbacks posted in
 * order. It checks the last frame shown, a one-frame movie, and reopening after a close during a
 * seek.
 */
using Octopus.Colori.Core;
using Octopus.Colori.Core.Playback;
using Project = Octopus.Colori.Core.Project;
using State = Octopus.Colori.Core.Playback.State;

namespace Octopus.Colori.Tests.License;

/// <summary>
/// Playing movies through the playback a clip makes for the playback header, presented in order as
/// the UI thread presents them.
/// </summary>
public class PlaybackTests(ProgramFixture program) : IClassFixture<ProgramFixture>
{
	/// <summary>
	/// Chains each posted callback onto the previous task, so callbacks run one at a time in
	/// posting order; the lock keeps two posts from continuing the same task.
	/// </summary>
	sealed class InOrder : SynchronizationContext
	{
		Task last = Task.CompletedTask;

		public override void Post(SendOrPostCallback callback, object? state)
		{
			lock (this)
				last = last.ContinueWith(_ => callback(state));
		}
	}

	async Task<VideoPlayback> PlayedToTheEnd(Project.VideoClip clip, Action<VideoPlayback>? beforePlay = null)
	{
		var audio = Octopus.Colori.Audio.SoundFlow.Context.CreateContext()!;
		var playback = (VideoPlayback)clip.CreatePlayback(program.Application.ComputeContext, audio, new InOrder());
		Assert.Equal(Error.None, playback.Open(clip, program.License));
		beforePlay?.Invoke(playback);
		var ended = new TaskCompletionSource();
		playback.StateChanged += (_, _) => { if (playback.State == State.PausedEnd) ended.TrySetResult(); };
		playback.Play();
		// WaitAsync fails the test if PausedEnd is not reported within 20 seconds.
		await ended.Task.WaitAsync(TimeSpan.FromSeconds(20));
		return playback;
	}

	[Fact]
	public async Task MoviePlaysToItsLastFrame()
	{
		var clip = (Project.VideoClip)program.Import(new Project.File(program.Application, "play"), "grey.mp4").Single();
		using var playback = await PlayedToTheEnd(clip);
		// grey.mp4 is 2 seconds at 25 frames a second, so its 50 frames are numbered 0 to 49.
		Assert.Equal(49ul, ((IVideoFrameMetadata)playback.DisplayFrame!.Metadata).FrameNumber);
	}

	[Fact]
	public async Task OneFrameMoviePlaysToItsEnd()
	{
		program.Media.Ffmpeg("-f lavfi -i color=c=gray:s=320x240:r=25 -frames:v 1 -c:v libx264 -pix_fmt yuv420p one.mp4");
		var clip = (Project.VideoClip)program.Import(new Project.File(program.Application, "one"), "one.mp4").Single();
		using var playback = await PlayedToTheEnd(clip);
	}

	[Fact]
	public async Task MovieClosedWhileSeekingPlaysWhenOpenedAgain()
	{
		var clip = (Project.VideoClip)program.Import(new Project.File(program.Application, "seek"), "grey.mp4").Single();
		using var playback = await PlayedToTheEnd(clip, p =>
		{
			// The seek is begun but never ended before Close, and the reopened playback must still
			// play to its end.
			p.BeginSeek();
			Assert.Equal(Error.None, p.TrySeek(10));
			p.Close();
			Assert.Equal(Error.None, p.Open(clip, program.License));
		});
	}
}
