namespace Octopus.Colori.UI.Theme;

/// <summary>
/// Members take the values 0, 1 and 2 in order; reordering them renumbers them.
/// </summary>
public enum Preset
{
	Light,
	Dark,
	Auto,
}
