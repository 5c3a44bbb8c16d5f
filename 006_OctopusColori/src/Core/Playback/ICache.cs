using System;
using System.Collections.Generic;

namespace Octopus.Colori.Core.Playback
{
    /// <summary>
    /// Decodes requested frames ahead of display and holds them until they are shown or reclaimed.
    /// </summary>
    public interface ICache : IDisposable
    {
        event EventHandler<ulong>? FrameReady;

        void CancelAllRequests();
        void Clear();
        void Reset();
        void ReclaimReadyFramesUpTo(ulong upToFrame);
        void ReclaimReadyFramesFrom(ulong fromFrame);
        bool CancelRequest(ulong frameNumber);
        void CancelRequestsFrom(ulong fromFrame);
        void CancelRequestsUpTo(ulong upToFrame);
        bool IsFrameReady(ulong frameNumber);
        List<ulong> ReadyFrames();
        FrameRequestResult RequestFrame(ulong frameNumber);
        IFrame? RetrieveFrame(ulong frameNumber);
        void OnFrameDisplayed(ulong frameNumber);
    }
}
