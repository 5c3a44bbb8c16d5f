/*
 * Disposable playback stream with play, pause, stop and seek controls, plus mute, speed, State and
 * PlaybackEnded.
 */
using System;

namespace Octopus.Colori.Audio;

public interface IStream : IDisposable
{
    #region Events (1)

    event EventHandler PlaybackEnded;

    #endregion Events

    #region Properties (3)

    State State { get; }

    bool Muted { get; set; }

    float PlaybackSpeed { get; set; }

    #endregion Properties

    #region Methods (4)

    void Play();

    void Pause();

    void Stop();

    /// <summary>
    /// The position is an unsigned frame index, so a negative position cannot be passed.
    /// </summary>
    void Seek(ulong frame);

    #endregion Methods
}
