using System;
using System.Diagnostics;
using System.Threading;
using Octopus.Colori.Core.Maths;

namespace Octopus.Colori.Core.Playback
{
    /// <summary>
    /// Calls the action on its own thread after the delay, then once every 1/rate seconds, on a
    /// fixed schedule; ticks missed while the action ran late are skipped.
    /// </summary>
    public sealed class PlaybackTimer : IDisposable
    {
        private readonly Thread thread;
        private readonly ManualResetEventSlim stop = new();

        public PlaybackTimer(Action action, TimeSpan delay, Rational rate)
        {
            var period = TimeSpan.FromSeconds(1.0 / rate.ToDouble());
            thread = new Thread(() =>
            {
                var clock = Stopwatch.StartNew();
                for (long tick = 0; !stop.IsSet; tick++)
                {
                    var late = clock.Elapsed - delay - period * tick;
                    if (late > period)
                    {
                        tick += (long)(late / period);
                    }
                    var wait = delay + period * tick - clock.Elapsed;
                    if (wait > TimeSpan.Zero && stop.Wait(wait))
                    {
                        return;
                    }
                    action();
                }
            }) { IsBackground = true, Name = "PlaybackTimer" };
            thread.Start();
        }

        public void Dispose()
        {
            stop.Set();
            if (Thread.CurrentThread != thread)
            {
                thread.Join();
            }
        }
    }
}
