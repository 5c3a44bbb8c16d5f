/*
 * Builds a tree of library entries from a directory. The directory name is split into an optional
 * bracketed icon code and a display name. Presets, favorites and subfolders are then added in that
 * order, recursing into each subfolder, so the whole tree is read once in the constructor.
 */
namespace Octopus.Colori.Correction.Effects.Library;

public class Folder : IEntry
{
    public string Name { get; private set; }
    public string? IconCode { get; }
    public IReadOnlyList<IEntry> Entries { get; }

    public Folder(in Uri path)
    {
        ParseName(System.IO.Path.GetFileNameWithoutExtension(path.LocalPath), out string? iconCode, out string realName);
        IconCode = iconCode;
        Name = realName;
        var entries = new List<IEntry>();
        // The read-only wrapper is a view of the same list, so it sees the entries added below.
        Entries = entries.AsReadOnly();
        foreach (var presetPath in Directory.EnumerateFiles(path.LocalPath, "*.preset-effect"))
        {
            entries.Add(new Preset(new Uri(presetPath)));
        }
        foreach (var favoritePath in Directory.EnumerateFiles(path.LocalPath, "*.colori-effect"))
        {
            entries.Add(new Favorite(new Uri(favoritePath)));
        }
        foreach (var subfolderPath in Directory.EnumerateDirectories(path.LocalPath))
        {
            entries.Add(new Folder(new Uri(subfolderPath)));
        }
    }

    public static void ParseName(string name, out string? iconCode, out string realName)
    {
        var openingBracketPosition = name.IndexOf('[');
        var closingBracketPosition = name.IndexOf(']');
        // Example: "[star] Looks" gives icon code "star" and name "Looks", while "Looks [x]" has
        // '[' past position 0 and is kept whole.
        if (openingBracketPosition != 0 || closingBracketPosition < 0)
        {
            iconCode = null;
            realName = name;
            return;
        }
        iconCode = name.Substring(1, closingBracketPosition - 1);
        realName = name[(closingBracketPosition + 1)..].TrimStart();
    }
}
