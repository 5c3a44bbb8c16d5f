/*
 * Plays a track through a SoundFlow player on the device's master mixer, pulling data through an
 * AudioProvider. A callback converts the provider's sample indices into frames for the frame-based
 * track delegate. State records Idle, Playing or Paused. When the player reports the end of
 * playback, State returns to Idle and PlaybackEnded is raised.
 */
using SoundFlow.Components;
using SoundFlow.Interfaces;
using SoundFlow.Structs;

namespace Octopus.Colori.Audio.SoundFlow
{
    internal sealed class Stream : IStream
    {
        public event EventHandler? PlaybackEnded;
        public State State { get; private set; }

        private ISoundDataProvider AudioProvider { get; set; }
        private SoundPlayer SoundPlayer { get; set; }
        private OutputDevice OutputDevice { get; set; }

        public bool Muted
        {
            get => this.SoundPlayer.Volume == 0;
            // Mute and unmute switch the volume between 0 and 1, so unmuting always restores full
            // volume.
            set => this.SoundPlayer.Volume = value ? 0 : 1;
        }

        public float PlaybackSpeed
        {
            get => this.SoundPlayer.PlaybackSpeed;
            set => this.SoundPlayer.PlaybackSpeed = value;
        }

        private ulong? SeekFrame { get; set; }

        internal Stream(OutputDevice device, ITrackProperties properties, AudioProviderDelegate audioProvider)
        {
            // Only 32-bit float tracks are accepted, matching the float spans the provider fills.
            if (properties.Format != SampleFormat.SignedFloat32)
            {
                throw new NotSupportedException();
            }

            this.OutputDevice = device;
            this.State = State.Idle;

            // Stereo example: a 1024-float buffer at sample 4096 asks for 512 frames from frame
            // 2048, and the frames returned are multiplied by 2 to give samples.
            Func<int, Span<float>, int> ReadSamples = (int startSample, Span<float> buffer) =>
            {
                int numFrames = buffer.Length / properties.ChannelCount;
                int startFrame = startSample / properties.ChannelCount;
                return audioProvider(buffer, numFrames, startFrame) * properties.ChannelCount;
            };

            // At a speed other than 1 the SoundPlayer reads 8192 frames at once for its time
            // stretcher, and the provider pads what it does not hold with silence: twice that read
            // keeps a whole read buffered, and the refill (below half) ahead of the next one.
            var preload = TimeSpan.FromSeconds(2 * 8192.0 / properties.SampleRate);
            this.AudioProvider = new AudioProvider(properties, ReadSamples, preload);

            var config = new AudioFormat
            {
                Channels = properties.ChannelCount,
                SampleRate = properties.SampleRate,
                Format = properties.Format.ToSoundFlow(),
            };

            this.SoundPlayer = new SoundPlayer(this.OutputDevice.Device.Engine, config, this.AudioProvider);
            this.SoundPlayer.Volume = 1.0f;
            this.SoundPlayer.PlaybackEnded += OnPlaybackEnded;

            // Adding the player to the mixer makes the running device pull samples from it.
            this.OutputDevice.Device.MasterMixer.AddComponent(this.SoundPlayer);
        }

        public void Dispose()
        {
            // The player leaves the mixer before it and the provider are disposed; disposing the
            // provider stops its feeder thread.
            this.OutputDevice.Device.MasterMixer.RemoveComponent(this.SoundPlayer);
            this.SoundPlayer.Dispose();
            this.AudioProvider.Dispose();
        }

        public void Pause()
        {
            // Only a playing stream can pause.
            if (State != State.Playing)
            {
                return;
            }
            this.SoundPlayer.Pause();
            State = State.Paused;
        }

        public void Play()
        {
            if (State == State.Playing)
            {
                return;
            }
            this.SoundPlayer.Play();
            State = State.Playing;
            // Clears the stored seek frame so a later seek to the same frame is carried out again.
            this.SeekFrame = null;
        }

        public void Stop()
        {
            if (State == State.Idle)
            {
                return;
            }
            this.SoundPlayer.Stop();
            State = State.Idle;
            this.SeekFrame = null;
        }

        public void Seek(ulong frame)
        {
            // Seeks requested while playing are ignored.
            if (State == State.Playing)
                return;
            // Repeating a seek to the same frame while not playing does nothing; Play and Stop,
            // which moves the player back to the start, clear the stored frame.
            if (this.SeekFrame != null)
            {
                if (this.SeekFrame == frame)
                    return;
            }

            // The player takes a sample offset: frame 1000 in stereo becomes 2000.
            this.SoundPlayer.Seek((int)frame * SoundPlayer.Format.Channels);
            this.SeekFrame = frame;
        }

        private void OnPlaybackEnded(object? sender, EventArgs e)
        {
            // Set to Idle before the event is raised, so handlers see the stream as stopped.
            State = State.Idle;
            PlaybackEnded?.Invoke(this, EventArgs.Empty);
        }
    }
}
