namespace Octopus.Colori.Correction.Effects.Library;

/// <summary>
/// Entry type for ".preset-effect" files in a folder.
/// </summary>
public class Preset : Entry
{
    public Preset(in Uri path) : base(in path)
    {
    }
}
