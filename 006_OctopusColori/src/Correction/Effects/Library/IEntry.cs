namespace Octopus.Colori.Correction.Effects.Library;

/// <summary>
/// How a library entry stores control values: as initial values, as defaults, as both (All) or
/// not at all.
/// </summary>
public enum ControlValueSerialization {
    AsInitialValue,
    AsDefaultValue,
    None,
    All,
    SerializeControlInitials = AsInitialValue,
    SerializeControlDefaults = AsDefaultValue
}

/// <summary>
/// Kind of content held by a library entry.
/// </summary>
public enum EntryContent {
    Prompt,
    Kernel,
    Metadata
}

/// <summary>
/// Minimal display data for an effect library entry.
/// </summary>
public interface IEntry {
    public string Name { get; }
    public string IconCode { get; }
}
