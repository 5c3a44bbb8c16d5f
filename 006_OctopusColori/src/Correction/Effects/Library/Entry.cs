/*
 * A library item backed by a zip archive at a local path that holds prompt text, kernel source and
 * metadata as three named entries. Name comes from the file name and Timestamp from the file's
 * creation time. Prompt and Source read the archive on first access and cache the result. The
 * static Serialise overloads go the other way: the path overload opens the file, the stream
 * overload applies the title and control values to a local EffectSource, and the lowest overload
 * writes the three entries.
 */
using System.IO.Compression;
using System.Text;

using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Correction.Effects.Library;

public class Entry : IEntry
{
    private string? cachedPrompt;
    private EffectSource? cachedSource;

    // We want to make sure that a caller of e.g. 
    // our Folder class is unable to modify the below
    // IEntry properties

    public string Name { get; }
    public string? IconCode { get; }
    public Uri Path { get; }

    public DateTime Timestamp { get; private set; }

    public string Prompt
    {
        get
        {
            // On failure Deserialise sets an empty string, so a failed read is cached as empty and
            // is not retried.
            if (cachedPrompt is null)
            {
                EntryContent.Prompt.Deserialise(Path, out cachedPrompt);
            }
            return cachedPrompt;
        }
    }

    public EffectSource? Source
    {
        get
        {
            // Unlike Prompt, a failed read leaves the cache empty, so each access tries again.
            if (!cachedSource.HasValue)
            {
                // Both metadata and kernel must load; && skips the kernel read when the metadata
                // read fails.
                if (EntryContent.Metadata.Deserialise(Path, out var metadata) &&
                    EntryContent.Kernel.Deserialise(Path, out var source))
                {
                    cachedSource = new EffectSource(Api.OpenCL, source, metadata);
                }
            }
            return cachedSource;
        }
    }

    public Entry(in Uri path)
    {
        Name = System.IO.Path.GetFileNameWithoutExtension(path.LocalPath);
        Path = path;
        try
        {
            // If the creation time can't be read, the current UTC time is used instead.
            Timestamp = File.GetCreationTimeUtc(path.LocalPath);
        }
        catch
        {
            Timestamp = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Sets only the in-memory timestamp to now; the file is not changed.
    /// </summary>
    public void Touch()
    {
        Timestamp = DateTime.UtcNow;
    }

    public static void Serialise(in EffectSource effectSource, string effectPrompt, Stream stream)
    {
        // The archive is built without leaveOpen, so disposing it writes the zip directory and
        // closes the caller's stream.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create);

        // Each writer is disposed before the next entry is created, because in Create mode only
        // one entry can be open at a time.
        using (var writer = new StreamWriter(archive.CreateEntry(EntryContent.Prompt.Path()).Open(), Encoding.UTF8))
        {
            writer.Write(effectPrompt);
        }
        using (var writer = new StreamWriter(archive.CreateEntry(EntryContent.Kernel.Path()).Open(), Encoding.UTF8))
        {
            writer.Write(effectSource.Source);
        }
        using (var writer = new StreamWriter(archive.CreateEntry(EntryContent.Metadata.Path()).Open(), Encoding.UTF8))
        {
            writer.Write(effectSource.Metadata);
        }
    }

    private static void Serialise(PromptEffect effect, Stream stream, ControlValueSerialization controlValueSerialization, string? explicitTitle = null)
    {
        // Source must have a value; Value throws InvalidOperationException if it doesn't.
        var source = effect.Source!.Value;
        if (explicitTitle is not null)
        {
            source.ModifyMetadataTitle(explicitTitle);
        }

        // Any mode other than the three listed leaves the control values in the metadata as they
        // were.
        switch (controlValueSerialization)
        {
            case ControlValueSerialization.AsInitialValue:
                source.ModifyMetadataControlInitials(effect.Controls);
                break;

            case ControlValueSerialization.AsDefaultValue:
                source.ModifyMetadataControlDefaults(effect.Controls);
                break;

            case ControlValueSerialization.All:
                source.ModifyMetadataControlInitials(effect.Controls);
                source.ModifyMetadataControlDefaults(effect.Controls);
                break;
        }

        Serialise(source, effect.Prompt, stream);
    }

    public static void Serialise(PromptEffect effect, in Uri path, ControlValueSerialization controlValueSerialization, string? explicitTitle = null)
    {
        // FileMode.Create overwrites any existing file at the path.
        using var stream = new FileStream(path.LocalPath, FileMode.Create, FileAccess.Write);
        Serialise(effect, stream, controlValueSerialization, explicitTitle);
    }
}
