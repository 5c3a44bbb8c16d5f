/*
 * Opens the engine's default playback device in the requested format and starts it in the
 * constructor. Streams created here add their players to the device's master mixer.
 */
using SoundFlow.Abstracts.Devices;
using SoundFlow.Structs;

namespace Octopus.Colori.Audio.SoundFlow
{
    internal class OutputDevice : IOutputDevice
    {
        public int SampleRate => Format.SampleRate;
        public SampleFormat SampleFormat => Format.Format.ToColori();

        internal AudioFormat Format { get; private set; }
        internal AudioPlaybackDevice Device { get; set; }

        private Context Context { get; set; }

        internal OutputDevice(Context context, SampleFormat sampleFormat,
            int sampleRate, int channelCount)
        {
            this.Context = context;

            // The check below treats a zero Id as no device flagged default and throws.
            var playbackDevice = context.Engine.PlaybackDevices.FirstOrDefault(d => d.IsDefault);
            if (playbackDevice.Id == IntPtr.Zero)
            {
                throw new Exception("No default playback device found.");
            }

            Format = new AudioFormat
            {
                Format = sampleFormat.ToSoundFlow(),
                SampleRate = sampleRate,
                Channels = channelCount
            };

            // Format holds the values requested, and the reported SampleRate and SampleFormat come
            // from it.
            Device = context.Engine.InitializePlaybackDevice(playbackDevice, Format);
            Device.Start();
        }

        public void Dispose()
        {
            // Stops the device before disposing it.
            Device.Stop();
            Device.Dispose();
        }

        public IStream CreateStream(ITrackProperties configuration, AudioProviderDelegate audioProvider)
        {
            return new Octopus.Colori.Audio.SoundFlow.Stream(this, configuration, audioProvider);
        }
    }
}
