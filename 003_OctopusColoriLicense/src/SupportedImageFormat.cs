using Octopus.Colori.Core;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Server.Api;
using System.Collections.Generic;

namespace Octopus.Colori.License;
/// <summary>
///     A image format supported by an implementation.
/// </summary>
public sealed class SupportedImageFormat : SupportedFormat, ISupportedImageFormat
{
    /// <summary>
    ///     Required subscription for the various options (import, export).
    ///     Null means no subscription is required.
    /// </summary>
    public IReadOnlyDictionary<SupportedFormatOperation, Subscription?> RequiredSubscription { get; }
    /// <summary>
    ///     Initialize a supported format entry, that represents what the
    ///     license can import or export projects to.
    /// </summary>
    /// <param name="codec">
    ///     The codec.
    /// </param>
    /// <param name="container">
    ///     The container.
    /// </param>
    public SupportedImageFormat(Codec codec, Container container, SupportedFormatOperation operation = SupportedFormatOperation.Export) : base(codec, container, operation)
    {
        // Both keys are always present with a null value, so image formats never require a
        // subscription and lookups by either operation never throw.
        RequiredSubscription = new Dictionary<SupportedFormatOperation, Subscription?>()
        {
            [SupportedFormatOperation.Import] = null,
            [SupportedFormatOperation.Export] = null,
        };
    }

    /// <summary>
    /// Each call builds a new clip for the given path; nothing is cached here.
    /// </summary>
    public override IClip ClipFactory(ILicense license, string diskPath) => new ImageClip(license, diskPath);
}
