/*
 * Plays sound through an output device opened at 48000 Hz, stereo float. A stream pulls frames
 * from a callback that fills an interleaved buffer and returns how many frames it wrote. The tests
 * check the stream's state, its end event and the offsets it asks for.
 */
using System.Collections.Concurrent;
using Octopus.Colori.Audio;
using AudioContext = Octopus.Colori.Audio.SoundFlow.Context;

namespace Octopus.Colori.Tests;

public class AudioTests
{
	[Fact]
	public void GeneratedToneIsPlayedToTheEnd()
	{
		using var context = AudioContext.CreateContext();
		Assert.NotNull(context);
		using var device = context.CreateOutputDevice(SampleFormat.Float32, 48000, 2);
		var track = new TrackProperties { ChannelCount = 2, SampleRate = 48000, Format = SampleFormat.Float32, DurationFrames = 12000 };
		long framesServed = 0;
		using var stream = device.CreateStream(track, (buffer, frames, offset) =>
		{
			// The callback can be asked for more frames than remain, so it returns only what is
			// left. For example, offset 11520 with 1024 frames asked gives 480, and calls after
			// the end give 0.
			var count = (int)Math.Clamp((long)track.DurationFrames - offset, 0, frames);
			for (var i = 0; i < count * 2; i++)
			{
				// Both channels of a frame share the index i / 2, so each gets the same 440 Hz
				// sample at a tenth of full scale.
				buffer[i] = MathF.Sin((offset + i / 2) * 440 * MathF.Tau / 48000) * 0.1f;
			}
			// The callback may run on a thread other than the test's, so the total is added and
			// read atomically.
			Interlocked.Add(ref framesServed, count);
			return count;
		});
		using var ended = new ManualResetEventSlim();
		stream.PlaybackEnded += (_, _) => ended.Set();
		stream.Play();
		Assert.Equal(State.Playing, stream.State);
		Assert.True(ended.Wait(TimeSpan.FromSeconds(10)), "PlaybackEnded was not raised");
		Assert.Equal(State.Idle, stream.State);
		Assert.Equal((long)track.DurationFrames, Interlocked.Read(ref framesServed));
	}

	[Fact]
	public void SeekAfterStopPlaysFromThatFrame()
	{
		using var context = AudioContext.CreateContext();
		using var device = context!.CreateOutputDevice(SampleFormat.Float32, 48000, 2);
		var track = new TrackProperties { ChannelCount = 2, SampleRate = 48000, Format = SampleFormat.Float32, DurationFrames = 96000 };
		var offsets = new ConcurrentQueue<long>();
		using var stream = device.CreateStream(track, (buffer, frames, offset) =>
		{
			offsets.Enqueue(offset);
			var count = (int)Math.Clamp((long)track.DurationFrames - offset, 0, frames);
			buffer[..(count * 2)].Clear();
			return count;
		});
		stream.Play();
		stream.Pause();
		stream.Seek(24000);
		// Stop moves the player back to the start, so the same seek after it must be made again.
		stream.Stop();
		// This drops the offsets asked for before Stop, so the peek below sees only the first
		// request after the second seek.
		offsets.Clear();
		stream.Seek(24000);
		stream.Play();
		Assert.True(SpinWait.SpinUntil(() => !offsets.IsEmpty, TimeSpan.FromSeconds(5)));
		Assert.True(offsets.TryPeek(out var first));
		Assert.Equal(24000, first);
	}
}
