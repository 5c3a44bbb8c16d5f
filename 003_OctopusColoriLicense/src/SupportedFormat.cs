/*
 * Abstract base for a format entry: codec, container and operation are fixed at construction, and
 * each subclass's ClipFactory builds the clip for a file path.
 */
using Octopus.Colori.Core;
using Octopus.Colori.Core.Project;

namespace Octopus.Colori.License;
public abstract class SupportedFormat
{
    public Codec Codec { get; }
    public Container Container { get; }
    public SupportedFormatOperation Operation { get; }

    /// <summary>
    /// Operation defaults to Export, so subclasses that pass only codec and container are export
    /// entries.
    /// </summary>
    protected SupportedFormat(Codec codec, Container container, SupportedFormatOperation operation = SupportedFormatOperation.Export)
    {
        this.Codec = codec;
        this.Container = container;
        this.Operation = operation;
    }

    public abstract IClip ClipFactory(ILicense license, string diskPath);
}
