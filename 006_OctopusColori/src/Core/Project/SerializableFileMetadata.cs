namespace Octopus.Colori.Core.Project;

/// <summary>
/// [Situation] A project needs to store its creator, which product was used to author it.
/// [Change] SerializableFileMetadata was introduced.
/// </summary>
public class SerializableFileMetadata
{
    public string ApplicationName { get; init; }

    public string ApplicationVersion { get; init; }

    public string ApplicationMinimumVersion { get; init; }

    /// <summary>
    /// Empty strings rather than null, so a deserialised file that lacks a field still holds
    /// non-null values.
    /// </summary>
    public SerializableFileMetadata()
    {
        ApplicationName = string.Empty;
        ApplicationVersion = string.Empty;
        ApplicationMinimumVersion = string.Empty;
    }

    public SerializableFileMetadata(IApplication application)
    {
        ApplicationName = application.ProductName;
        ApplicationVersion = application.ProductVersion;
        // The minimum version is written as the current product version.
        ApplicationMinimumVersion = application.ProductVersion;
    }
}
