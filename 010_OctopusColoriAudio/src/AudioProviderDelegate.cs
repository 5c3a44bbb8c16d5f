/*
 * Callback signature that fills a float span, given requested frames and a frame offset.
 */
using System;

namespace Octopus.Colori.Audio;

public delegate int AudioProviderDelegate(Span<float> buffer, int framesRequested, long frameOffset);
