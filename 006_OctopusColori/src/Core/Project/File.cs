/*
 * Represents a whole project as the root folder and stores it on disk as a zip archive. Save
 * flattens the tree with Serialize("/") and collects the SHA1 names of the custom-effect shaders
 * in use. It then writes metadata, items and one blob per shader through FileContent objects. The
 * path-taking constructor reverses this: it reads metadata and items, feeds each shader blob into
 * the license's effect cache, and only then instantiates items and places them by their stored
 * Path. Change events relayed up by Folder reach OnChange, which sets HasUnsavedChanges and raises
 * Changed; Save clears the flag and raises Saved.
 */
using System.ComponentModel;
using System.IO.Compression;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects.Library;
using Octopus.Colori.GPU.Compute;
using ZipFile = System.IO.Compression.ZipFile;
using LibraryExtensions = Octopus.Colori.Correction.Effects.Library.Extensions;

namespace Octopus.Colori.Core.Project;

public class File : Folder {

    public static string Extension => "colori-proj";
    public static string ExtensionDescription => "Colori Project";

    public Uri? DiskPath { get; private set; }

    public bool HasUnsavedChanges { get; private set; }

    public bool DragDropInProgress { get; private set; }
    
    public event EventHandler<File>? Changed;
    public event EventHandler<File>? Saved;

    /// <summary>
    /// Parent is fixed at null, so a File is always a root: Folder.AddItems assigns item.Parent,
    /// which throws here if a File is added as a child.
    /// </summary>
    public override IFolder? Parent {
        get => null;
        set => throw new InvalidOperationException("Project files cannot have a parent folder.");
    }

    /// <summary>
    /// New projects build this from the application; loading replaces it with the metadata read
    /// from the archive.
    /// </summary>
    private SerializableFileMetadata FileMetadata { get; set; }


    public File(IApplication application, string name) : base(name) {
        FileMetadata = new SerializableFileMetadata(application);
    }

    /// <summary>
    /// The project name is the file name without extension, e.g. "C:\shots\grade.colori-proj" gives
    /// "grade"; exceptions from opening or parsing the archive escape this constructor.
    /// </summary>
    public File(IApplication application, in Uri path, ILicense license) :
        base(Path.GetFileNameWithoutExtension(path.LocalPath)) {
        FileMetadata = new SerializableFileMetadata(application);
        DiskPath = path;
        Deserialize(path, license);
    }

    /// <summary>
    /// FileMode.Create overwrites an existing file; Name, DiskPath and the dirty flag change only
    /// after the archive is fully written and disposed.
    /// </summary>
    public void Save(in Uri path, IEffectCache effectCache) {
        using (var writeStream = new FileStream(path.LocalPath, FileMode.Create, FileAccess.Write)) {
            using (var archive = new ZipArchive(writeStream, ZipArchiveMode.Create)) {
				// File.Serialize adds no entry for itself, so top-level items are stored with Path
				// "/".
				var items = Serialize("/");

                // Create list of all shader files (by SHA1) used in the project
                var usedShaders = new HashSet<string>();
                // The set removes duplicates, so a shader shared by several clips is written as
                // one blob.
                foreach (var item in items) {
                    if (item is ISerializableClip clip && clip.CorrectionState.Effects != null) {
                        foreach (var effect in clip.CorrectionState.Effects) {
                            if (effect is SerializableCustomEffect customEffect && customEffect.Source != null) {
                                usedShaders.Add(customEffect.Source);
                            }
                        }
                    }
                }

				IFileContent[] fileContent = [
                    new FileContent.Metadata(FileMetadata), 
                    new FileContent.Items(items), 
                    new FileContent.Blobs(usedShaders, name => {
                        // Find the shader with the given sha1. We concatenate the
                        // prompt, kernel, and metadata into a MemoryStream
                        var result = effectCache.Find(name);
                        // A SHA1 that the effect cache cannot find yields null instead of bytes.
                        if (!result.HasValue)
                            return null;
                        string prompt = result.Value.Key;
                        EffectSource source = result.Value.Value;

						using var stream = new MemoryStream();
						Entry.Serialise(in source, prompt, stream);
						return stream.ToArray();
					})
                ];
                
                // Parts are written in array order: metadata, then items, then blobs.
                foreach (var fc in fileContent)
                    fc.Serialize(archive);
            }
        }
        
        // Saving under a new path renames the project to match the file, e.g.
        // "grade_v2.colori-proj" gives Name "grade_v2".
        Name = Path.GetFileNameWithoutExtension(path.LocalPath);
        DiskPath = path;
        HasUnsavedChanges = false;
        Saved?.Invoke(this, this);
    }

    /// <summary>
    /// DragDropInProgress is true only for the duration of the base import, so change handlers can
    /// tell drop-driven changes apart.
    /// </summary>
    public override bool OnDragDrop(IActions actions, ILicense license, object? sender, in DragDropPayload e, IRecentFiles recentImports) {
        DragDropInProgress = true;
        bool drop = base.OnDragDrop(actions, license, sender, e, recentImports);
        DragDropInProgress = false;
        return drop;
    }

    /// <summary>
    /// Only the children are serialized; each receives the path unchanged, so a child folder "v1"
    /// is stored at "/" and its contents at "/v1/".
    /// </summary>
    public override IReadOnlyCollection<SerializableItem> Serialize(string path) {
        var serializedItems = new List<SerializableItem>();
        foreach (var item in Items) {
            serializedItems.AddRange(item.Serialize(path));
        }

        return serializedItems;
    }

    /// <summary>
    /// Items are read before blobs because the shader SHA1 set comes from their custom effects, and
    /// all blobs are processed before any item is instantiated in the final loop.
    /// </summary>
    private void Deserialize(in Uri path, ILicense license) {
        using var archive = ZipFile.OpenRead(path.LocalPath);

		var fileMetadata = new FileContent.Metadata(archive);
        FileMetadata = fileMetadata.SerializableMetadata;

        var fileItems = new FileContent.Items(archive);

        var shaders = new HashSet<string>();
        foreach (var clip in fileItems.SerializableItems.OfType<ISerializableClip>()
            .Where(c => c.CorrectionState.Effects != null)) {
            foreach (var effect in clip.CorrectionState.Effects!) {
                if (effect is SerializableCustomEffect customEffect && customEffect.Source != null) {
                    shaders.Add(customEffect.Source);
                }
            }
        }

        // Each blob is itself a zip holding prompt, kernel and metadata entries; the source is
        // rebuilt as OpenCL. If license.Correction is null, the blob is read but nothing is
        // registered.
        var fileBlobs = new FileContent.Blobs(archive, shaders, (string _, ZipArchiveEntry blob) => {
			using var blobArchive = new ZipArchive(blob.Open(), ZipArchiveMode.Read);

			string prompt = LibraryExtensions.Deserialise(EntryContent.Prompt, blobArchive);
			var source = new EffectSource(Api.OpenCL, LibraryExtensions.Deserialise(EntryContent.Kernel, blobArchive), LibraryExtensions.Deserialise(EntryContent.Metadata, blobArchive));

			license.Correction?.EffectCache.AddSource(prompt, in source);
		});

        // Adding with silent true raises no events, so placing loaded items does not mark the
        // project dirty. Folder.Serialize lists each folder before its contents, so MakePath
        // usually finds the folder already placed.
        foreach (var item in fileItems.SerializableItems) {
            var folder = MakePath(item.Path);
            var realItem = item.Instance(license);
            folder.AddItems([realItem], true);
        }
    }

    /// <summary>
    /// Runs for this folder's own changes and for every change relayed up from nested items;
    /// Changed passes on the original sender, not this File.
    /// </summary>
    protected override void OnChange(object? sender, PropertyChangedEventArgs e) {
        base.OnChange(sender, e);

        if (IsSerializableChange(sender, e)) {
            HasUnsavedChanges = true;
            Changed?.Invoke(sender, this);
        }
    }

    /// <summary>
    /// Only a Clip's "Status" property is excluded; every other change, including structural Items
    /// changes, counts as unsaved.
    /// </summary>
    private bool IsSerializableChange(object? sender, PropertyChangedEventArgs e) {
        if (sender is Clip && e.PropertyName == "Status") {
            // Changes to a clip's playback status, eg Idle -> Playing, are not considered serializable
            return false;
        }

        return true;
    }

    // Takes an idempotent path like "/v1/sq_012" and returns the IFolder object
    // corresponding to that directory, creating it if necessary.
    private IFolder MakePath(string path) {
        // Empty segments are dropped, so "/" gives no parts and returns this File, and
        // "/v1/sq_012/" gives ["v1", "sq_012"].
        var parts = path.Split(['/'], StringSplitOptions.RemoveEmptyEntries);
        IFolder cur = this;
        foreach (var part in parts) {
            // If two sibling folders share a name, the first one in Items is used.
            var f = cur.Items.OfType<IFolder>().FirstOrDefault(f => f.Name == part);
            if (f != null)
                cur = f;
            else {
                var newFolder = new Folder(part);
                // A folder created here is added non-silently, so it raises the add events and,
                // through OnChange, marks the file as having unsaved changes.
                cur.AddItems(new[] { newFolder }, silent: false);
                cur = newFolder;
            }
        }

        return cur;
    }
}
