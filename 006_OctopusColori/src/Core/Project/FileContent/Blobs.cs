/*
 * Writes named binary blobs under the blobs/ folder of a project zip, or reads them back by
 * handing each found entry to a receiver callback.
 */
using System.IO.Compression;

namespace Octopus.Colori.Core.Project.FileContent;

/// <summary>
/// [Situation:] Bytes need to be serialized to the project file.
/// [Change:] Blobs implementation of IFileContent was introduced.
/// </summary>
public class Blobs : IFileContent
{
    public string Path => "blobs/";

    private ISet<string> Names { get; }
    private Func<string, byte[]>? Provider { get; }

    public Blobs(ISet<string> names, Func<string, byte[]> provider)
    {
        Names = names;
        Provider = provider;
    }
    /// <summary>
    /// In read mode, names without an entry are skipped, and Provider stays null, so Serialize on
    /// this instance writes nothing.
    /// </summary>
    public Blobs(ZipArchive archive, ISet<string> names, Action<string, ZipArchiveEntry> receiver)
    {
        Names = names;
        foreach (string name in names)
        {
            var archiveEntry = archive.GetEntry(Path + name);
            if (archiveEntry != null)
            {
                receiver(name, archiveEntry);
            }
        }
    }

    public void Serialize(ZipArchive archive)
    {
        foreach (var name in Names)
        {
            var bytes = Provider?.Invoke(name);
            // A null result from the provider skips that name instead of writing an empty entry.
            if (bytes != null)
            {
                var archiveEntry = archive.CreateEntry(Path + name);
                using var writer = new BinaryWriter(archiveEntry.Open());
                writer.Write(bytes);
            }
        }
    }
}
