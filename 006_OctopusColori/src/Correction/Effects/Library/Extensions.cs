/*
 * Maps each archive content kind to its fixed entry name, and throws NotImplementedException for
 * any other value. It reads that entry as text, either from an open archive or from a zip file at
 * a local path. The archive overload throws when the entry is missing. The path overload catches
 * every failure, traces it, and returns false with an empty string, so callers check the result
 * instead of catching.
 */
namespace Octopus.Colori.Correction.Effects.Library;

using System.Diagnostics;
using System.IO.Compression;

public static class Extensions
{
    public static string Path(this EntryContent content) => content switch
    {
        EntryContent.Prompt => "prompt.txt",
        EntryContent.Kernel => "kernel.cl",
        EntryContent.Metadata => "metadata.json",
        _ => throw new NotImplementedException()
    };

    public static string Deserialise(this EntryContent content, ZipArchive archive)
    {
        var zipEntry = archive.GetEntry(content.Path());
        if (zipEntry is not null)
        {
            using var reader = new StreamReader(zipEntry.Open());
            return reader.ReadToEnd();
        }
        throw new InvalidOperationException($"Failed to deserialise effect content '{content.Path()}' from archive");
    }

    public static bool Deserialise(this EntryContent content, in Uri path, out string contents)
    {
        try
        {
            using var archive = ZipFile.OpenRead(path.LocalPath);
            contents = Deserialise(content, archive);
            return true;
        }
        catch
        {
            Trace.WriteLine($"Failed to deserialise effect library content '{content.Path()}' from {path.LocalPath}");
        }
        contents = string.Empty;
        return false;
    }
}
