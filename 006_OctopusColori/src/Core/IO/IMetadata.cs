/*
 * Gives a read-only title and tooltip string, the metadata type that project items expose.
 */
using Octopus.Colori.Audio;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.GPU;
using OpenTK.Mathematics;

using Path = System.IO.Path;

namespace Octopus.Colori.Core.IO
{
    public interface IMetadata
    {
        string Title { get; }
        
        string ToolTip { get; }
    }
}
