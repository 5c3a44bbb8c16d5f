using Octopus.Colori.Core.Project;
using System;

namespace Octopus.Colori.Core.Timeline;

/// <summary>
/// Places an item on the timeline at a starting frame.
/// </summary>
public interface IItemInstance {
    // The underlying item being instanced (an composition, track or
    // clip, for example).
    //
    IItem Item { get; }

    // The starting frame time of the instance on the timeline.
    //
    UInt64 Start { get; set; }
}
