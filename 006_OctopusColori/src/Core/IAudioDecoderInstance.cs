/*
 * Decodes audio through a decoder instance. It exposes the track list and decodes a run of frames
 * from one stream into a float span.
 */
using System;
using System.Collections.Generic;
using Octopus.Colori.Audio;
using Octopus.Colori.Core.IO;

namespace Octopus.Colori.Core
{
    public interface IAudioDecoderInstance : IMediaDecoderInstance, IDisposable
    {
        IAudioDecoder Decoder { get; }

        IReadOnlyList<ITrackProperties> Tracks { get; }

        ulong DecodeFrames(ulong startFrame, uint audioStream, Span<float> buffer, ulong count, out Error error);
    }
}
