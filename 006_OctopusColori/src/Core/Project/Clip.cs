using System.ComponentModel;
using System.Text.RegularExpressions;
using Octopus.Colori.Core.IO;
using Octopus.Colori.Core.IO.Video;
using Octopus.Colori.Core.IO.Image;
using Octopus.Colori.Core.Publish;
using Octopus.Colori.Correction;
using Metadata = Octopus.Colori.Core.IO.Video.Metadata;

namespace Octopus.Colori.Core.Project;

/// <summary>
/// Raster visual media clip on disk
/// </summary>
public abstract class Clip: Publishable
{
    #region Public members
    /// <summary>
    /// Indicates whether clip is selected in project
    /// </summary>
    public bool Selected { get; set; }

    /// <summary>
    /// The clip display name (disk filename with no path)
    /// </summary>
    public string Name { get; }


    /// <summary>
    /// Path on disk for clip
    /// </summary>
    public string? DiskPath { get; }

    /// <summary>
    /// Set true if the clip metadata is valid and readable
    /// </summary>
    /// <remarks>Clips must be valid to be added to a project</remarks>
    public bool Valid { get; protected set; }

    /// <summary>
    /// Media container of clip
    /// </summary>
    public Container Container { get; protected set; }

    /// <summary>
    /// Media metadata
    /// </summary>
    public IO.IMetadata? Metadata { get; protected set; }

    /// <summary>
    /// Reference to parent folder
    /// </summary>
    public IFolder? Parent { get; set; }

    /// <summary>
    /// Clip unique identifier
    /// </summary>
    public Guid Guid { get; }

    /// <summary>
    /// Current correction state for the clip
    /// </summary>
    public IState CorrectionState { get; }

    /// <summary>
    /// Clip loading status
    /// </summary>
    public ClipStatus Status
    {
        // Backed by a volatile field because the metadata task sets it from a pool thread.
        get => status;
        private set
        {
            // Raises PropertyChanged only on a real change; the event is raised on whichever
            // thread sets the status, often the metadata task thread.
            if (status != value)
            {
                status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }
    }
    #endregion
    
    #region Events
    /// <summary>
    /// Notifies consumer of changes
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    #endregion
    
    #region Private properties
    // Clip loading status
    private volatile ClipStatus status;
    // Clip loading task status
    private Task<Error>? readMetadataAndValidate;
    #endregion

    #region Constructors
    // New clip
    protected Clip(ILicense license, string diskPath)
    {
        // Initialize
        Status = ClipStatus.Pending;

        // Store args
        DiskPath = diskPath;
        // The name is the last path component; for a sequence folder this is the folder name.
        Name = Path.GetFileName(diskPath);
        Guid = Guid.NewGuid();
        CorrectionState = new Correction.State();
        // Correction state edits are surfaced as a CorrectionState change on the clip so bindings
        // to the clip update.
        CorrectionState.StateChanged += (_, _) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CorrectionState)));

        // Read metadata
        readMetadataAndValidate = ReadMetadataAndValidate(license);
    }

    // Deserialize
    protected Clip(ILicense license, ISerializableClip serializable)
    {
        // Initialize
        Status = ClipStatus.Pending;

        // Copy serialized data
        DiskPath = serializable.DiskPath;
        Name = serializable.Name;
        Guid = serializable.Guid;
        // Rebuilds the saved correction state using the license's effect cache.
        CorrectionState = new Correction.State(serializable.CorrectionState, license.Correction.EffectCache);
        CorrectionState.StateChanged += (_, _) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CorrectionState)));

        // Read metadata
        readMetadataAndValidate = ReadMetadataAndValidate(license);
    }
    #endregion

  
    #region Public methods
    /// <summary>
    /// Re-verify clip can be read from disk
    /// </summary>
    /// <returns>Error.None if successful</returns>
    public virtual Error Touch()
    {
        // Check for missing file
        if (DiskPath != null && !System.IO.File.Exists(DiskPath))
        {
            // Only a missing file is detected; an existing file is not re-read or revalidated, and
            // Status is not restored to Ok when the file reappears.
            Status = ClipStatus.Missing;
            return Error.BadPath;
        }

        return Error.None;
    }

    /// <summary>
    /// Wait for metadata to load
    /// </summary>
    public void WaitForMetadata()
    {
        // Blocks until the metadata task finishes; it does not rethrow errors because the task
        // returns them as an Error value.
        readMetadataAndValidate?.Wait();
    }

    /// <summary>
    /// Read metadata and validate the clip
    /// </summary>
    /// <param name="license">License to use for validation</param>
    /// <returns>Task<Error> to read metadata and validate the clip</returns>
    public Task<Error> ReadMetadataAndValidate(ILicense license)
    {
        // Runs on the thread pool, so Valid, Status, Container and Metadata change on another
        // thread after the constructor returns.
        return Task.Run(() =>
        {
            // Clear initial metadata and container
            Valid = false;
            Status = ClipStatus.Pending;

            // Verify file exists
            if (!System.IO.File.Exists(DiskPath))
            {
                Status = ClipStatus.Missing;
                return Error.BadPath;
            }

            // Determine container from extension
            var container = Containers.ForExtension(Path.GetExtension(DiskPath));
            if (container == null)
            {
                Status = ClipStatus.Unsupported;
                return Error.UnsupportedFormat;
            }
            
            // The container is stored before the format check, so an unsupported clip still
            // reports its container.
            Container = container.Value;

            // Attempt to read clip metadata to validate it
            try
            {
                // Find a matching media reader
                var mediaReaderFactory = license.ReaderFactory(Container);
                if (mediaReaderFactory != null)
                {
                    // Assume not supported until we find a matching format in license
                    var isSupported = false;

                    // Attempt to read media
                    var result = mediaReaderFactory(DiskPath!);
                    // Converted to an exception so the catch below reports it as a bad file.
                    if (result.Error.IsError())
                    {
                        throw new ExceptionWithError(result.Error);
                    }
                    // The reader is disposed before the validity decision, so metadata must be
                    // fully read inside this block.
                    using (var reader = result.Value)
                    {
                        // Check if reader is valid
                        if (!reader.Valid)
                        {
                            throw new InvalidDataException("Media reader could not open file: " + DiskPath);
                        }

                        // Check for a match in license to determine supported format
                        switch (reader)
                        {
                            // Support requires a license format with the same container, the same
                            // kind of media and the same codec.
                            case IVideoReader videoReader:
                                // Read metadata information
                                Metadata = new IO.Video.Metadata(videoReader);

                                // Check for a supported format that matches the container and codec
                                isSupported = license.SupportedFormats.Where(
                                    f => f.Container == Container && f is ISupportedVideoFormat && f.Codec == reader.Codec).Any();
                                break;
                            
                            case IImageReader imageReader:
                                Metadata = new IO.Image.Metadata(imageReader);

                                // Check for supported image format that matches the container and codec
                                isSupported = license.SupportedFormats.Where(
                                    f => f.Container == Container && f is ISupportedImageFormat && f.Codec == reader.Codec).Any();

                                break;
                        }
                    }

                    // Clip is valid only if metadata was read and the format is supported
                    if (Metadata != null && isSupported)
                    {
                        Valid = true;
                        Status = ClipStatus.Ok;
                        return Error.None;
                    }
                }

                // No compatible reader found
                Status = ClipStatus.Unsupported;
                return Error.UnsupportedFormat;
            }
            catch
            {
                // Any failure while reading, including a reader that will not open, marks the file
                // as corrupted rather than unsupported.
                Status = ClipStatus.BadFile;
                return Error.BadFile;
            }
        });
    }

    /// <summary>
    /// Check if supplied URIs can be imported into Colori clips
    /// </summary>
    /// <param name="license">License to use for validation</param>
    /// <param name="paths">URIs to check for importability</param>
    /// <returns>List of importable URIs in the same order as the input list</returns>
    public static IList<Uri> CanImport(ILicense license, IList<Uri> paths)
    {
        // Track import targets
        IList<Uri> importable = new List<Uri>();

        // Iterate over all given paths
        foreach (var sourcePath in paths)
        {
            // Paths that do not exist are dropped, so the result may be shorter than the input.
            if (System.IO.File.Exists(sourcePath.LocalPath) || Directory.Exists(sourcePath.LocalPath))
            {
                // Check for importable clip
                var pathExtension = Path.GetExtension(sourcePath.LocalPath);

                // Check type of media container supported
                foreach (var format in license.SupportedFormats)
                {
                    // One path can be added once per matching supported format, so duplicates are
                    // possible when several formats share an extension.
                    switch (format.Container.Essence())
                    {
                        case Essence.Still:
                        case Essence.Video:
                            // File path is to a still or video file, check extension of file
                            if (System.IO.File.Exists(sourcePath.LocalPath))
                            {
                                // Add URI if it matches a supported extension
                                if (format.Container.Extension().Any(
                                        extension => string.Equals(extension, pathExtension,
                                            StringComparison.OrdinalIgnoreCase)))
                                {
                                    importable.Add(sourcePath);
                                }
                            }

                            break;

                        case Essence.Sequence:
                            // Determine if path is part of an image sequence
                            if (!Directory.Exists(sourcePath.LocalPath) && System.IO.File.Exists(sourcePath.LocalPath))
                            {
                                // Check if file path is to a supported sequence file
                                if (format.Container.Extension().Any(
                                        extension => string.Equals(extension, pathExtension,
                                            StringComparison.OrdinalIgnoreCase)) &&
                                    Directory.GetParent(sourcePath.LocalPath) != null)
                                {
                                    // A single frame of a sequence was given, use folder instead
                                    importable.Add(sourcePath);
                                    // Leaves only the switch for this format; the loop continues
                                    // with the next format.
                                    break;
                                }
                            }

                            // A folder is accepted for any sequence format without inspecting its
                            // contents.
                            if (Directory.Exists(sourcePath.LocalPath) && !System.IO.File.Exists(sourcePath.LocalPath))
                            {
                                // A folder with media frames was given
                                importable.Add(sourcePath);
                            }

                            break;
                    }
                }

            }
        }

        return importable;
    }

    /// <summary>
    /// Create a clip by importing from the given path
    /// </summary>
    /// <param name="license">License to use for validation</param>
    /// <param name="diskPath">File or folder of existing piece of media on disk</param>
    /// <param name="error">Error code from import attempt</param>
    /// <returns>Imported clip, or null if not successful</returns>
    public static IClip? Import(ILicense license, string diskPath, out Error error)
    {
        return FromDiskPath(license, diskPath, out error);
    }
    #endregion

    #region Protected methods
    /// <summary>
    /// Invoke property changed event
    /// </summary>
    /// <param name="propertyName">Name of property that changed</param>
    protected void InvokePropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion

    #region Private methods
    // Create correct clip type for a disk path
    private static IClip? FromDiskPath(ILicense license, string diskPath, out Error error)
    {
        // Set default error
        error = Error.None;

        // A path that is neither file nor folder fails early with BadPath.
        var isFile = System.IO.File.Exists(diskPath);
        var isDirectory = Directory.Exists(diskPath);
        if (!isDirectory && !isFile)
        {
            error = Error.BadPath;
            return null;
        }

        // Check if the path is an image sequence
        var pathExtension = Path.GetExtension(diskPath);

        // Match clip type based on supported formats
        foreach (var format in license.SupportedFormats)
        {
            // Formats are tried in license order and the first match creates the clip, so the
            // order decides which clip type wins for a shared extension.
            switch (format.Container.Essence())
            {
                case Essence.Still:
                case Essence.Video:
                    // File path is to a still or video file, check extension of file
                    if (isFile)
                    {
                        // Instantiate matching format if its extension matches the path          
                        if (format.Container.Extension().Any(
                                extension => string.Equals(extension, pathExtension, StringComparison.OrdinalIgnoreCase)))
                        {
                            return format.ClipFactory(license, diskPath);
                        }
                    }
                    break;
                
                case Essence.Sequence:
                    // Determine if path is part of an image sequence
                    if (!isDirectory && isFile)
                    {
                        // Check if file path is to a supported sequence file
                        if (format.Container.Extension().Any(
                                extension => string.Equals(extension, pathExtension, StringComparison.OrdinalIgnoreCase)))
                        {
                            // A file of a sequence format becomes a clip of its containing folder.
                            var parentDirectory = Directory.GetParent(diskPath);
                            if (parentDirectory != null)
                            {
                                // A single frame of a sequence was given, use folder instead
                                return format.ClipFactory(license, parentDirectory.FullName);
                            }
                        }
                    }

                    if (isDirectory && !isFile)
                    {
                        return format.ClipFactory(license, diskPath);
                    }

                    break;
                
                default:
                    // Any essence other than Still, Video or Sequence fails the whole import, even
                    // if a later format would have matched.
                    throw new Exception("Unknown essence type: " + format.Container.Essence().ToString());
            }
        }

        // Reached only when no format matched.
        if (error == Error.None)
        {
            error = Error.UnsupportedFormat;
        }

        return null;
    }
    #endregion
}
