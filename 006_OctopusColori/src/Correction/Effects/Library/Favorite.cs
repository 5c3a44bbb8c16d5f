/*
 * An Entry with no added behavior; Folder creates one for each .colori-effect file.
 */
namespace Octopus.Colori.Correction.Effects.Library;

public class Favorite : Entry
{
    public Favorite(in Uri path) : base(in path)
    {
    }
}
