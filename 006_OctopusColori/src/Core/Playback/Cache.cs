/*
 * Caches decoded video frames by frame number. Callers queue frame numbers with RequestFrame, and
 * Work takes them in order, decodes each into a pooled frame and stores the result in
 * DisplayFrames until it is reclaimed back to Pool. The request list is shared with Work and is
 * only touched while FrameRequestsAccess is locked; Pool and DisplayFrames are concurrent
 * collections and need no lock. Frames move in a cycle: Pool or FrameProvider, then decoding, then
 * DisplayFrames, then back to Pool through OnFrameDisplayed, Clear or Reset. Dispose frees the
 * frames in both collections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using OpenTK.Mathematics;
using Octopus.Colori.Core.Project;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Core.Playback
{
    public sealed class Cache : ICache
    {
        /// <summary>
        /// Fired when a frame is ready to be displayed.
        /// </summary>
        public event EventHandler<ulong>? FrameReady;
        
        /// <summary>
        /// Idle frames that Work decodes into. When it is empty, FrameProvider makes a new frame,
        /// so the pool grows with demand and never shrinks until Dispose.
        /// </summary>
        private ConcurrentBag<IFrame> Pool { get; }
        /// <summary>
        /// Decoded frames keyed by frame number. Work adds them with TryAdd, so each number holds
        /// at most one frame.
        /// </summary>
        private ConcurrentDictionary<ulong, IFrame> DisplayFrames { get; }
        /// <summary>
        /// Pending frame numbers in request order. Work always takes index 0, so the first request
        /// is served first.
        /// </summary>
        private List<ulong> FrameRequests { get; }
        private object FrameRequestsAccess { get; }
        /// <summary>
        /// Queue created from the context in the constructor and disposed in Dispose. Every decode
        /// runs on it and flushes it.
        /// </summary>
        private IQueue ComputeQueue { get; }
        private IContext ComputeContext { get; }
        private List<Worker<FrameRequestResult>> Workers { get; }
        private IVideoDecoderInstance DecoderInstance { get; }
        private Func<IFrame> FrameProvider { get; }
        
        //
        // Constructor
        //
        public Cache(IContext computeContext, IClip clip, IVideoDecoderInstance decoderInstance, Func<IFrame> frameProvider, uint initialPoolSize = 1)
        {
            DecoderInstance = decoderInstance;
            FrameRequestsAccess = new();
            FrameProvider = frameProvider;
            
            Pool = new();
            FrameRequests = [];
            DisplayFrames = new();
            ComputeContext = computeContext;
            ComputeQueue = computeContext.CreateQueue();
            
            Workers = [new Worker<FrameRequestResult>(Work, decoderInstance, true)];

            // Preallocates initialPoolSize frames. With zero, the first Work call allocates
            // through FrameProvider instead.
            for (uint c = 0; c < initialPoolSize; ++c)
            {
                Pool.Add(frameProvider());
            }
        }
        
        //
        // ICache implementation
        //
        public void Dispose()
        {
            // Requests are emptied before the workers are disposed, so Work finds nothing more to
            // take.
            CancelAllRequests();
            
            Workers.ForEach(i => i.Dispose());
            Workers.Clear();
            
            // Free everything we're holding
            foreach (var displayFrame in DisplayFrames.Values)
                displayFrame.Dispose();
            DisplayFrames.Clear();
            foreach (var unusedFrame in Pool)
                unusedFrame.Dispose();
            Pool.Clear();
            
            ComputeQueue.Dispose();
        }
        
        public void CancelAllRequests()
        {
            lock (FrameRequestsAccess)
                FrameRequests.Clear();
        }
        
        public void ReclaimReadyFramesUpTo(ulong upToFrame)
        {
            // Loops over a copy so that OnFrameDisplayed can remove entries from DisplayFrames
            // during the loop. For example, with frames 10, 11 and 12 ready and upToFrame 11,
            // frames 10 and 11 go back to Pool.
            foreach (var item in new ConcurrentDictionary<ulong, IFrame>(DisplayFrames))
            {
                if (item.Key <= upToFrame)
                    OnFrameDisplayed(item.Key);
            }
        }
        
        public void ReclaimReadyFramesFrom(ulong fromFrame)
        {
            foreach (var item in new ConcurrentDictionary<ulong, IFrame>(DisplayFrames))
            {
                if (item.Key >= fromFrame)
                    OnFrameDisplayed(item.Key);
            }
        }

        /// <summary>
        /// Returns every ready frame to Pool but keeps the existing workers, unlike Reset. It waits
        /// for any busy worker before touching DisplayFrames.
        /// </summary>
        public void Clear()
        {
            CancelAllRequests();

            // The list is detached while waiting, so a RequestFrame made meanwhile resumes no
            // worker. The same workers are added back at the end.
            var workers = new List<Worker<FrameRequestResult>>(Workers);
            Workers.Clear();
            workers.ForEach(i =>
            {
                if (i.IsBusy)
                    i.WaitForWork();
            });
            
            foreach (var item in DisplayFrames.Values)
                Pool.Add(item);
            DisplayFrames.Clear();

            Workers.AddRange(workers);
        }

        /// <summary>
        /// Disposes the workers and replaces them with the same number of new workers on the same
        /// decoder instance.
        /// </summary>
        public void Reset()
        {
            CancelAllRequests();
            
            var count = Workers.Count;
            
            Workers.ForEach(i => i.Dispose());
            Workers.Clear();
            
            foreach (var item in DisplayFrames.Values)
                Pool.Add(item);
            DisplayFrames.Clear();
            for (uint c = 0; c < count; ++c)
                Workers.Add(new Worker<FrameRequestResult>(Work, DecoderInstance, true));
        }
        
        /// <summary>
        /// Returns true only if the number was still pending. A number that a worker has already
        /// taken is not affected.
        /// </summary>
        public bool CancelRequest(ulong frameNumber)
        {
            lock (FrameRequestsAccess)
                return FrameRequests.Remove(frameNumber);
        }
        
        public void CancelRequestsFrom(ulong fromFrame)
        {
            lock (FrameRequestsAccess)
            {
                // Works on a copy so that removing from FrameRequests does not break the
                // enumeration.
                var temp = new List<ulong>(FrameRequests);
                foreach (var item in temp)
                {
                    if (item >= fromFrame)
                        FrameRequests.Remove(item);
                }
            }
        }
        
        public void CancelRequestsUpTo(ulong upToFrame)
        {
            lock (FrameRequestsAccess)
            {
                var temp = new List<ulong>(FrameRequests);
                foreach (var item in temp)
                {
                    if (item <= upToFrame)
                        FrameRequests.Remove(item);
                }
            }
        }

        public bool IsFrameReady(ulong frameNumber)
        {
            return DisplayFrames.ContainsKey(frameNumber);
        }

        public List<ulong> ReadyFrames()
        {
            var result = new List<ulong>();
            foreach (var item in new ConcurrentDictionary<ulong, IFrame>(DisplayFrames))
                result.Add(item.Key);
            return result;
        }
        
        /// <summary>
        /// Returns FrameAlreadyComplete if the frame is already decoded, FrameAlreadyInProgress if
        /// the number is still queued, and otherwise queues it and returns Success.
        /// </summary>
        public FrameRequestResult RequestFrame(ulong frameNumber)
        {
            // Early out - check if we've already got the frame
            if (DisplayFrames.ContainsKey(frameNumber))
                return FrameRequestResult.FrameAlreadyComplete;

            // Put the frame in the work queue
            lock (FrameRequestsAccess)
            {
                // The check and the add happen under one lock, so the same number is never queued
                // twice.
                if (FrameRequests.Contains(frameNumber))
                    return FrameRequestResult.FrameAlreadyInProgress;
                FrameRequests.Add(frameNumber);
            }
            
            // Tell the workers there's something for them to do
            Workers.ForEach(w => w.Resume());
            
            return FrameRequestResult.Success;
        }

        public IFrame? RetrieveFrame(ulong frameNumber)
        {
            // The frame stays owned by the cache and remains in DisplayFrames until it is
            // reclaimed.
            if (DisplayFrames.TryGetValue(frameNumber, out var item))
                return item;
            return null;
        }

        /// <summary>
        /// Does nothing if the frame number is not in DisplayFrames.
        /// </summary>
        public void OnFrameDisplayed(ulong frameNumber)
        {
            // Move it to the pool when we can
            if (DisplayFrames.TryRemove(frameNumber, out var frame))
            {
                if (frame != null)
                    Pool.Add(frame);
            }
        }
        
        //
        // Workers
        //
        private FrameRequestResult Work(IVideoDecoderInstance decoderInstance)
        {
            ulong? frameNumber = null;
            // Takes the oldest request. For example, with requests [5, 6, 7] this call decodes 5
            // and leaves [6, 7].
            lock(FrameRequestsAccess)
            {
                // Are there any requests left?
                if (FrameRequests.Count == 0)
                    return FrameRequestResult.NoRequests;
           
                // Take the frame number
                frameNumber = FrameRequests[0];
                FrameRequests.RemoveAt(0);
            }
            
            IFrame? frame = null;
            
            // Grab a frame from the pool
            if (false == Pool.TryTake(out frame))
            {
                frame = FrameProvider();
            }
            
            // Decode the frame and wait for the queue to finish up
            var decodeError = decoderInstance.Decode((ulong)frameNumber, 0, frame, ComputeContext, ComputeQueue);
            ComputeQueue.Flush();
            // The decode result is stored on the frame, so callers of RetrieveFrame can inspect
            // it.
            frame.LastError = decodeError;
            
            // Put it in the ready pool 
            if (!DisplayFrames.TryAdd((ulong)frameNumber, frame))
                Pool.Add(frame);

            // A failed frame still stays in DisplayFrames with LastError set, but FrameReady is
            // not raised for it.
            if (decodeError != Error.None)
            {
                return FrameRequestResult.ErrorDecodingFrame;
            }
            
            FrameReady?.Invoke(this, (ulong)frameNumber);
            
            return FrameRequestResult.Success;
        }
    }
}
