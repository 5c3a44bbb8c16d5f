/*
 * Exposes a clipboard's text description.
 */
using Octopus.Colori.Core.Project;

namespace Octopus.Colori.Core
{
    public interface IClipboard
    {
        string Description { get; }
    }
}
