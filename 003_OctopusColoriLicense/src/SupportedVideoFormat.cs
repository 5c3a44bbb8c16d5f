using Octopus.Colori.Core;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Server.Api;
using System.Collections.Generic;

namespace Octopus.Colori.License;
/// <summary>
///     A video format supported by an implementation.
/// </summary>
public sealed class SupportedVideoFormat : SupportedFormat, ISupportedVideoFormat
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
    public SupportedVideoFormat(Codec codec, Container container, Subscription? subscriptionForEncoding = null) : base(codec, container)
    {
        // Both keys are always present, so indexing by Export never throws. Only export can be
        // gated; import is always free.
        RequiredSubscription = new Dictionary<SupportedFormatOperation, Subscription?>()
        {
            [SupportedFormatOperation.Import] = null,
            [SupportedFormatOperation.Export] = subscriptionForEncoding,
        };
    }

    /// <summary>
    /// Each call builds a new video clip bound to the given license and path.
    /// </summary>
    public override IClip ClipFactory(ILicense license, string diskPath) => new VideoClip(license, diskPath);
}
