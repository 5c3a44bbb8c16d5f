namespace Octopus.Colori.Core.Project;

/// <summary>
/// Provides extension methods for project-level enumerations used within Colori.
/// </summary>
public static class Extensions
{
    /// <summary>
    /// Returns a human-readable description of a clip loading status.
    /// </summary>
    /// <param name="status">Clip loading status to describe</param>
    /// <returns>String representation of the status</returns>
    public static string Description(this ClipStatus status)
    {
        // Values outside the listed statuses read as "Unknown".
        return status switch
        {
            ClipStatus.Pending => "Pending...",
            ClipStatus.Unsupported => "Unsupported Format",
            ClipStatus.Missing => "Missing File",
            ClipStatus.BadFile => "Corrupted File",
            ClipStatus.Ok => "OK",
            _ => "Unknown",
        };
    }
}
