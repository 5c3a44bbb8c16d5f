/*
 * Wraps one MiniAudio engine for the SoundFlow back end. Output devices created here open their
 * playback device through that engine, and disposing the context disposes the engine.
 */
using SoundFlow.Backends.MiniAudio;

namespace Octopus.Colori.Audio.SoundFlow
{
    public class Context : IContext
    {
        public Api Api => Api.SoundFlow;
        internal MiniAudioEngine Engine { get; private set; }

        /// <summary>
        /// Private so instances come only from CreateContext.
        /// </summary>
        private Context()
        {
            this.Engine = new MiniAudioEngine();
        }

        public void Dispose()
        {
            this.Engine.Dispose();
        }

        public IOutputDevice CreateOutputDevice(SampleFormat sampleFormat, int sampleRate, int channelCount)
        {
            return new Octopus.Colori.Audio.SoundFlow.OutputDevice(this, sampleFormat, sampleRate, channelCount);
        }

        public static Context? CreateContext()
        {
            try
            {
                // If the engine constructor throws, the exception is swallowed and null is
                // returned.
                return new Context();
            }
            catch
            {
                return null;
            }
        }
    }
}
