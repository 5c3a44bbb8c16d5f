/*
 * Reads audio. PrepareDecoder sets up decoding, and DecodeFrames then fills a float span with
 * frames from one stream.
 */
using System;
using System.Collections.Generic;
using Octopus.Colori.Audio;

namespace Octopus.Colori.Core
{
    public interface IAudioReader : IMediaReader, IDisposable
    {
        public IReadOnlyList<ITrackProperties> Tracks { get; }

        Error PrepareDecoder();

        #region Decode

        public ulong DecodeFrames(ulong startFrame, uint audioStream, Span<float> buffer, ulong count, out Error error);

        #endregion
    }
}
