/*
 * Builds the file-type filters for a file picker from a set of supported formats. Formats are
 * first reduced to their distinct containers. Each container then becomes one filter of its own
 * extensions, and a combined filter placed first collects every pattern.
 */
namespace Octopus.Colori.UI;

using System.Collections.Generic;
using Avalonia.Platform.Storage;
using Colori.Core;

/// <summary>
/// Functions that help build a list of file pickers so that the extensions map to the proper file format.
/// </summary>
internal static class FilePicker
{
    public static IReadOnlyList<FilePickerFileType> FormatFileTypes(IReadOnlyCollection<ISupportedFormat> formats)
    {
        var containers = new HashSet<Container>();
        foreach (var format in formats)
            containers.Add(format.Container);

        // The combined entry is added before the loop but filled inside it, because it holds the
        // same list object that the loop appends to.
        var fileTypes = new List<FilePickerFileType>();
        var combinedPatterns = new List<string>();
        fileTypes.Add
        (
            new FilePickerFileType("All Supported Media")
            {
                Patterns = combinedPatterns
            }
        );

        foreach (var container in containers)
        {
            var extensions = container.Extension(true);
            var patterns = new List<string>();
            foreach (var extension in extensions)
            {
                // Each extension gets a leading "*". An extension shared by two containers lands
                // in the combined list twice.
                patterns.Add($"*{extension}");
                combinedPatterns.Add($"*{extension}");
            }

            fileTypes.Add
            (
                new FilePickerFileType(container.ContainerDescription(false))
                {
                    Patterns = patterns
                }
            );
        }

        return fileTypes;
    }
}
