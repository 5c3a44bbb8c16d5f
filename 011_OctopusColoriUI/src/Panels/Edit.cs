/*
 * A panel titled Edit with the edit icon; its load handler only runs the base one.
 */
using Avalonia.Interactivity;

namespace Octopus.Colori.UI.Panels
{
    public class Edit : Panel
    {
        public Edit()
        {
            this.Title = "Edit";
            this.Icon = FontIconGlyph.Edit;
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
        }
    }
}
