/*
 * Creates a fixed set of scopes, a waveform and a vectorscope, on one monitor and compute context,
 * and disposes every one of them together before emptying the list.
 */
using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.UI.OpenGL.Visualisation;

namespace Octopus.Colori.UI.OpenGL;

public class Visualisations : IDisposable
{
    public IList<Scope> Scopes { get; private set; }

    public Visualisations(IMonitor monitor, IContext computeContext)
    {
        Scopes =
        [
            new Waveform(monitor, computeContext), 
            new Vectorscope(monitor, computeContext)
        ];
    }

    public void Dispose()
    {
        foreach (var scope in Scopes)
        {
            scope.Dispose();
        }
        Scopes.Clear();
    }
}
