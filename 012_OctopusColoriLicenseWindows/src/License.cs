/*
 * Adds a sealed License that only passes its application to the shared base License.
 */
namespace Octopus.Colori.License.Windows
{
    using Octopus.Colori.Core;

    /// <summary>
    /// The global:: prefix is needed because a bare "License" would resolve to this class or its
    /// namespace.
    /// </summary>
    public sealed class License : global::Octopus.Colori.License.License
    {
        public License(IApplication application)
            : base(application)
        {
        }
    }
}
