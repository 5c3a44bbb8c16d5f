/*
 * Disposable backend context that reports its Api and creates output devices from format, rate and
 * channel count.
 */
using System;

namespace Octopus.Colori.Audio;

public interface IContext : IDisposable
{
    #region Properties (1)

    Api Api { get; }

    #endregion Properties

    #region Methods (1)

    IOutputDevice CreateOutputDevice(SampleFormat sampleFormat, int sampleRate, int channelCount);

    #endregion Methods
}
