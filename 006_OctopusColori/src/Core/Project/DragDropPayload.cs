/*
 * Carries the list of dropped file URIs that folder drag-drop handlers import.
 */
namespace Octopus.Colori.Core.Project;

public struct DragDropPayload {
    public IReadOnlyList<Uri> Files { get; set; }

    public DragDropPayload(IReadOnlyList<Uri> files) {
        Files = files;
    }
}
