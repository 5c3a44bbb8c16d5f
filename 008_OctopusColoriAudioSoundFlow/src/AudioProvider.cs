/*
 * Buffers audio for a SoundFlow player: a background feeder thread pulls interleaved float samples
 * through the ReadSamples callback into feederBuffer, and ReadBytes hands them to the player from
 * the front of that buffer. All buffer state is shared under feederBufferAccess. The feeder sleeps
 * on Sleep and does one refill pass each time ReadBytes, Seek or Dispose wakes it. It refills only
 * while less than half the preload duration is buffered. FeederIdle lets the constructor and Seek
 * wait until a pass has finished.
 */
using SoundFlow.Interfaces;
using SoundFlow.Metadata.Models;

namespace Octopus.Colori.Audio.SoundFlow
{
    internal class AudioProvider : ISoundDataProvider
    {
        /// <summary>
        /// Preload used when the constructor gets none; at 44100 Hz stereo it gives an 11025-float
        /// buffer and a 62.5 ms refill threshold.
        /// </summary>
        public static TimeSpan DefaultPreloadDuration = TimeSpan.FromSeconds(0.125);

        #region private

        private Func<int, Span<float>, int> ReadSamples;

        /// <summary>
        /// Feeder's read cursor in samples, passed to ReadSamples; it runs ahead of Position by the
        /// samples still buffered.
        /// </summary>
        private volatile int position;

        /// <summary>
        /// Buffered samples always sit at indices 0 to feederBufferSize-1, because ReadBytes shifts
        /// the remainder to the front after each copy.
        /// </summary>
        private float[] feederBuffer;
        private readonly object feederBufferAccess;

        /// <summary>
        /// Set when ReadSamples returns 0; it blocks further refills until Seek clears it, and lets
        /// ReadBytes report end of stream once the buffer drains.
        /// </summary>
        private volatile bool endOfFeederData;
        private volatile int feederBufferSize;

        private volatile bool terminateFeeder;
        private readonly TimeSpan feederBufferMin;

        #endregion

        public int Position { get; private set; }
        /// <summary>
        /// Counts interleaved samples, not frames: 2 s of 48000 Hz stereo gives 192000.
        /// </summary>
        public int Length => (int)(FormatInfo.Duration.TotalSeconds * FormatInfo.SampleRate * FormatInfo.ChannelCount);
        public bool CanSeek => true;

        public event EventHandler<EventArgs>? EndOfStreamReached;
        public event EventHandler<PositionChangedEventArgs>? PositionChanged;

        public global::SoundFlow.Enums.SampleFormat SampleFormat { get; }
        public int SampleRate => FormatInfo.SampleRate;

        public bool IsDisposed { get; private set; }

        public SoundFormatInfo FormatInfo { get; }

        private AutoResetEvent Sleep { get; set; }
        private ManualResetEvent FeederIdle { get; set; }
        private Thread Feeder { get; set; }

        internal AudioProvider(ITrackProperties properties, Func<int, Span<float>, int> readSamples, TimeSpan? preload = null)
        {
            switch (properties.Format)
            {
                case Audio.SampleFormat.UnsignedInteger8: SampleFormat = global::SoundFlow.Enums.SampleFormat.S16; break;
                case Audio.SampleFormat.SignedFloat32: SampleFormat = global::SoundFlow.Enums.SampleFormat.F32; break;
                default: throw new NotSupportedException($"Sample format {properties.Format} is not supported.");
            }
            this.ReadSamples = readSamples;
            this.FormatInfo = new SoundFormatInfo
            {
                SampleRate = properties.SampleRate,
                ChannelCount = properties.ChannelCount,
                Duration = (properties.DurationFrames == 0 || properties.SampleRate == 0) ? TimeSpan.Zero :
                    TimeSpan.FromSeconds((double)properties.DurationFrames / properties.SampleRate)
            };

            var duration = preload ?? DefaultPreloadDuration;
            this.feederBufferMin = duration / 2;
            // Holds the whole preload in samples; half of the preload duration is the refill
            // threshold.
            this.feederBuffer = new float[(int)(properties.SampleRate * properties.ChannelCount * duration.TotalSeconds)];
            this.feederBufferAccess = new object();

            Sleep = new AutoResetEvent(false);
            FeederIdle = new ManualResetEvent(false);
            Feeder = new Thread(() =>
            {
                while (!terminateFeeder)
                {
                    // FeederIdle stays reset while the feeder is inside a pass, so waiters block
                    // until that pass is finished.
                    FeederIdle.Reset();
                    // A pass reads at most once; a short read leaves the buffer under the
                    // threshold until the next wake.
                    lock (feederBufferAccess)
                    {
                        // check if we need to do work
                        if ((endOfFeederData == false)
                            && (SamplesToDuration(feederBufferSize) < feederBufferMin)
                            && (feederBufferSize < feederBuffer.Length))
                        {
                            // load more data
                            Span<float> buffer = new Span<float>(feederBuffer, feederBufferSize, feederBuffer.Length - feederBufferSize);
                            // Fills only the free tail after the buffered samples, starting at the
                            // feeder cursor.
                            int count = ReadSamples(position, buffer);
                            position += count;
                            if (count == 0)
                            {
                                endOfFeederData = true;
                            }
                            feederBufferSize += count;
                        }
                    }
                    FeederIdle.Set();
                    // Woken by ReadBytes when the buffer runs low, by Seek and by Dispose.
                    Sleep.WaitOne();
                }
            });
            Feeder.Start();
            // Blocks until the first pass has run, so the player's first read finds data.
            FeederIdle.WaitOne();
        }

        public void Dispose()
        {
            if (IsDisposed) return;

            // The flag is set before the wake so the woken thread leaves its loop; Join waits for
            // the thread to exit.
            terminateFeeder = true;
            Sleep.Set();
            Feeder.Join();

            Sleep.Dispose();

            IsDisposed = true;
        }

        public int ReadBytes(Span<float> buffer)
        {
            if (IsDisposed)
                return 0;

            // copy data from the buffer
            int count = 0;
            lock (feederBufferAccess)
            {
                // Copies as much as both the buffer and the caller's span allow.
                int sizeToCopy = Math.Min(feederBufferSize, buffer.Length);
                if (sizeToCopy == 0)
                {
                    // With nothing buffered but data still to come, one frame of zeros is
                    // returned, 2 samples for stereo, so the player keeps reading.
                    if (endOfFeederData == false)
                    {
                        // return silence
                        int silenceSize = Math.Min(buffer.Length, FormatInfo.ChannelCount);
                        for (int i = 0; i < silenceSize; i++)
                        {
                            buffer[i] = 0;
                        }
                        return silenceSize;
                    }

                    // end of stream
                    EndOfStreamReached?.Invoke(this, EventArgs.Empty);
                    // Raised on every call made after the data has run out, while the lock is
                    // still held.
                    return 0;
                }

                Span<float> bufferToCopy = new Span<float>(feederBuffer, 0, sizeToCopy);
                bufferToCopy.CopyTo(buffer);
                count = sizeToCopy;

                // move memory to the beginning of the buffer
                int remainingSize = feederBufferSize - sizeToCopy;
                // Moves the unread remainder to the front to keep the buffer contiguous from index
                // 0.
                if (remainingSize > 0)
                {
                    Span<float> source = new Span<float>(feederBuffer, sizeToCopy, remainingSize);
                    Span<float> target = new Span<float>(feederBuffer, 0, remainingSize);
                    source.CopyTo(target);
                }
                feederBufferSize -= sizeToCopy;

                // Wakes the feeder only while more data can come and the buffer is below the
                // threshold.
                if (endOfFeederData == false && SamplesToDuration(feederBufferSize) < feederBufferMin)
                {
                    // wake up feeder
                    Sleep.Set();
                }
            }

            // Position advances by what was handed out, outside the lock.
            Position += count;
            PositionChanged?.Invoke(this, new PositionChangedEventArgs(Position));
            return count;
        }

        public void Seek(int offset)
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);

            // Resetting under the lock keeps a feeder pass from writing between the clear and the
            // new cursor; the wake makes the feeder refill from offset.
            lock (feederBufferAccess)
            {
                // reset feeder
                feederBufferSize = 0;
                position = offset;
                endOfFeederData = false;
                Sleep.Set();
            }
            // wait for feeder to stop working
            FeederIdle.WaitOne();

            // Offset is a sample index, the same unit ReadSamples receives.
            Position = offset;
            PositionChanged?.Invoke(this, new PositionChangedEventArgs(Position));
        }

        private TimeSpan SamplesToDuration(int numSamples)
        {
            // Zero samples or a zero rate give zero, avoiding a division by zero; 11025 samples at
            // 44100 Hz stereo give 0.125 s.
            if ((numSamples == 0) || (FormatInfo?.SampleRate == 0))
                return TimeSpan.Zero;
            return TimeSpan.FromSeconds(numSamples / (double)(FormatInfo.SampleRate * FormatInfo.ChannelCount));
        }
    }
}
