/*
 * Stores the project's item list as JSON in items.json inside the project zip. The list is either
 * given for saving or read and deserialized from that entry.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Octopus.Colori.Core.Project.FileContent;

/// <summary>
/// [Situation:] Project items needed to be written to the file.
/// [Change:] Items implementation of IFileContent was introduced.
/// </summary>
public class Items : JsonFileContent, IFileContent
{
    public string Path => "items.json";

    public IReadOnlyCollection<SerializableItem> SerializableItems { get; }

    public Items(IReadOnlyCollection<SerializableItem> serializableItems)
    {
        SerializableItems = serializableItems;
    }
    /// <summary>
    /// A missing entry, or JSON that deserializes to null, throws InvalidDataException, so a
    /// constructed Items always has a collection. Malformed JSON surfaces as the serializer's own
    /// exception.
    /// </summary>
    public Items(ZipArchive archive)
    {
        var archiveEntry = archive.GetEntry(Path);
        if (archiveEntry != null)
        {
            using var reader = new StreamReader(archiveEntry.Open(), Encoding.UTF8);
            var content = reader.ReadToEnd();
            var deserialized = JsonSerializer.Deserialize<List<SerializableItem>>(content, DefaultDeserializerOptions);
            if (deserialized != null)
            {
                SerializableItems = deserialized;
                return;
            }
        }
        throw new InvalidDataException("Failed to read project items from archive.");
    }

    public void Serialize(ZipArchive archive)
    {
        // Each call adds a new items.json entry, because ZipArchive.CreateEntry does not replace
        // an existing entry of the same name.
        var content = JsonSerializer.Serialize(SerializableItems, DefaultSerializerOptions);
        var archiveEntry = archive.CreateEntry(Path);
        using var writer = new StreamWriter(archiveEntry.Open(), Encoding.UTF8);
        writer.Write(content);
    }
}
