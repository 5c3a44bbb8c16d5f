/*
 * Derives a repeatable avatar colour and initials from strings, so the same seed or name always
 * gives the same result.
 */
using OpenTK.Mathematics;
namespace Octopus.Colori.Server.Api;
public static class Avatar
{
    public static Color4 UniqueColor(string seed)
    {
        uint hash = 0;
        foreach (var ch in seed)
        {
            // This is a multiply-by-31 rolling hash, and uint arithmetic wraps on overflow by
            // default, so long seeds still yield a value.
            hash = hash * 31 + ch;
        } 
        // The hue comes from the hash modulo 360, scaled to 0..1, so the seed "A" gives 65/360;
        // saturation and lightness are fixed.
        return Color4.FromHsl(new Vector4((float)((hash % 360) / 360.0), 0.45f, 0.35f, 1)); 
    }
    public static string UniqueColorCss(string seed)
    {
        var colour = UniqueColor(seed);
        var r = (int)Math.Round(colour.R * 255);
        var g = (int)Math.Round(colour.G * 255);
        var b = (int)Math.Round(colour.B * 255);
        return $"rgb({r}, {g}, {b})";
    }

    public static string? Initials(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var options = parts.Select(p => new string(p.Where(char.IsLetter).ToArray())).Where(p => p.Length > 0).ToArray();
        if (options.Length == 0)
        {
            // If no word contains a letter, the raw words are used, so "42" yields "4".
            options = parts;
        }
        // Two or more words take the first and last words' initials, so "Ada B. Lovelace" gives
        // "AL".
        if (options.Length >= 2)
        {
            return $"{char.ToUpper(options[0][0])}{char.ToUpper(options[^1][0])}";
        }
        return char.ToUpper(options[0][0]).ToString();
    }
}
