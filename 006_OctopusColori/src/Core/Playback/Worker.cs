/*
 * Runs a work function on one dedicated thread, once for each Resume call. The semaphore counts
 * wake-ups, so several Resumes queue the same number of runs. A pending counter under a lock
 * drives an idle event that WaitForWork blocks on. A run's exception is logged and swallowed.
 * Dispose raises a flag and wakes the thread so it returns.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Octopus.Colori.Core.Playback
{
    /// <summary>
    /// A thread that runs its work once for each Resume, with the decoder instance it was given;
    /// between runs it sleeps.
    /// </summary>
    public sealed class Worker<T> : IDisposable
    {
        private readonly Thread thread;
        private readonly SemaphoreSlim wake = new(0);
        private readonly ManualResetEventSlim idle = new(true);
        private readonly object access = new();
        /// <summary>
        /// Counts runs requested but not yet finished; it is only touched under access.
        /// </summary>
        private int pending;
        private volatile bool disposed;

        public bool IsBusy { get { lock (access) { return pending > 0; } } }
        public bool IsSleeping => !IsBusy;

        public Worker(Func<IVideoDecoderInstance, T> work, IVideoDecoderInstance decoderInstance, bool background)
        {
            thread = new Thread(() =>
            {
                while (true)
                {
                    wake.Wait();
                    // Checked after every wake-up, so runs still queued at disposal are dropped.
                    if (disposed)
                    {
                        return;
                    }
                    try
                    {
                        work(decoderInstance);
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine($"Worker failed: {e}");
                    }
                    lock (access)
                    {
                        // Idle is signalled only when the last outstanding run completes.
                        if (--pending == 0)
                        {
                            idle.Set();
                        }
                    }
                }
            }) { IsBackground = background, Name = $"Worker<{typeof(T).Name}>" };
            thread.Start();
        }

        public void Resume()
        {
            lock (access)
            {
                // Counting and resetting idle under the lock, before the release, means a
                // WaitForWork right after Resume cannot see a stale idle state.
                pending++;
                idle.Reset();
            }
            wake.Release();
        }

        /// <summary>
        /// Waits until every run asked for so far has finished.
        /// </summary>
        public void WaitForWork()
        {
            // The worker thread cannot wait for its own run to finish, so calling this from inside
            // the work returns immediately.
            if (Thread.CurrentThread != thread)
            {
                idle.Wait();
            }
        }

        public void Dispose()
        {
            disposed = true;
            wake.Release();
            // Joining its own thread would never return, so disposing from inside the work only
            // signals.
            if (Thread.CurrentThread != thread)
            {
                thread.Join();
            }
        }
    }
}
