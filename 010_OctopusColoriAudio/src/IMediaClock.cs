/*
 * Clock contract with an Active flag, a double Time and an ActiveChanged event.
 */
using System;

namespace Octopus.Colori.Audio;

public interface IMediaClock
{
    #region Events (1)

    event EventHandler ActiveChanged;

    #endregion Events

    #region Properties (2)

    bool Active { get; }

    double Time { get; }

    #endregion Properties
}
