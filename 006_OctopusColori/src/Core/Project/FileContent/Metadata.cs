/*
 * Stores the project file's application metadata as JSON in metadata.json inside the project zip.
 * It is built from a given object when saving, or deserialized from that entry when loading.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Octopus.Colori.Core.Project.FileContent;

/// <summary>
/// [Situation:] Each project file needs metadata serialization.
/// [Change:] Metadata implementation of IFileContent was introduced.
/// </summary>
public class Metadata : JsonFileContent, IFileContent
{
    public string Path => "metadata.json";

    public SerializableFileMetadata SerializableMetadata { get; }

    public Metadata(SerializableFileMetadata serializableMetadata)
    {
        SerializableMetadata = serializableMetadata;
    }
    public Metadata(ZipArchive archive)
    {
        // An absent entry or a literal null document ends in InvalidDataException, so loading a
        // zip without metadata fails here instead of yielding empty fields.
        var archiveEntry = archive.GetEntry(Path);
        if (archiveEntry != null)
        {
            using var reader = new StreamReader(archiveEntry.Open(), Encoding.UTF8);
            var content = reader.ReadToEnd();
            var deserialized = JsonSerializer.Deserialize<SerializableFileMetadata>(content, DefaultDeserializerOptions);
            if (deserialized != null)
            {
                SerializableMetadata = deserialized;
                return;
            }
        }
        throw new InvalidDataException("Failed to read project metadata from archive.");
    }

    public void Serialize(ZipArchive archive)
    {
        // Each call adds another metadata.json entry, since ZipArchive.CreateEntry does not
        // replace an existing one of that name.
        var content = JsonSerializer.Serialize(SerializableMetadata, DefaultSerializerOptions);
        var archiveEntry = archive.CreateEntry(Path);
        using var writer = new StreamWriter(archiveEntry.Open(), Encoding.UTF8);
        writer.Write(content);
    }
}
