/*
 * Describes a UI theme: its compute context, framework and name, factories for new compute
 * contexts and thumbnails, and the icons it provides.
 */
using Octopus.Colori.GPU;

namespace Octopus.Colori.Core
{
    public interface ITheme
    {
        Octopus.Colori.GPU.Compute.IContext ComputeContext { get; }

        string Framework { get; }

        string Name { get; }

        /// <summary>
        /// May return null. The vendor argument defaults to Vendor.Unknown.
        /// </summary>
        GPU.Compute.IContext? NewContext(GPU.Compute.Platform.Vendor whitelisted = GPU.Compute.Platform.Vendor.Unknown);

        IO.IThumbnail? NewThumbnail(ulong maxDimensions);

        IIcon Open { get; }

        IIcon Import { get; }

        IIcon BlueArrowDown { get; }

        IIcon BlueCircle { get; }

        IIcon BlueChevronDown { get; }

        IIcon BlueCross { get; }

        IIcon BlueMinus { get; }

        IIcon LRC { get; }
    }
}
