/*
 * Base contract for disposable devices that report their sample format and rate.
 */
using System;

namespace Octopus.Colori.Audio;

public interface IDevice : IDisposable
{
    #region Properties (2)

    SampleFormat SampleFormat { get; }

    int SampleRate { get; }

    #endregion Properties
}
