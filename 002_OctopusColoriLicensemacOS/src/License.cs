/*
 * Declares a macOS License subclass whose only member, its constructor, passes the application to
 * the base License.
 */
using Octopus.Colori.Core;


namespace Octopus.Colori.License.macOS
{
    public class License : Colori.License.License
    {
        public License(IApplication application) : base(application)
        {
        }
    }
}
