/*
 * Defines the JSON shapes that project files use for items, effects and effect controls.
 * JsonDerivedType discriminators let base-typed lists round-trip as their concrete subclasses.
 * Each item records the Path of its parent folder, which File uses to rebuild the tree, and
 * Instance turns an entry back into a live item. Custom effects store control values by Id, plus
 * the SHA1 of their shader in Source, which File uses to decide which shader blobs to save and
 * load. Default-valued or null properties are left out of the output.
 */
using System.Text.Json.Serialization;
using OpenTK.Mathematics;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Correction.Effects.Controls;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Core.Project;

/// <summary>
/// The discriminator strings are written into project files, so renaming one stops existing files
/// from loading as that type.
/// </summary>
[JsonDerivedType(typeof(SerializableFolder), "Folder")]
[JsonDerivedType(typeof(SerializableTimeline), "Timeline")]
[JsonDerivedType(typeof(SerializableImageClip), "ImageClip")]
[JsonDerivedType(typeof(SerializableVideoClip), "VideoClip")]
public abstract class SerializableItem {
    /// <summary>
    /// Holds the live item's runtime type name; only the item-taking constructor sets it.
    /// </summary>
    public string Class { get; init; }
    public string Path { get; init; }
    public string Name { get; init; }
    public Guid Guid { get; init; }

    /// <summary>
    /// Parameterless constructors exist for the deserializer, which fills the init properties.
    /// </summary>
    public SerializableItem() {
        Path = string.Empty;
        Name = string.Empty;
    }

    /// <summary>
    /// Path is the parent folder's path, without this item's own Name, e.g. a clip in folder "v1"
    /// at root has Path "/v1/".
    /// </summary>
    public SerializableItem(string path, IItem item) {
        Guid = item.Guid;
        Class = item.GetType().FullName!;
        Path = path;
        Name = item.Name;        
    }
    
    public abstract IItem Instance(ILicense license);
}

public class SerializableImageClip : SerializableItem, ISerializableClip {

    public string DiskPath { get; init; }
    public SerializableCorrectionState CorrectionState { get; init; }

    public SerializableImageClip() { }

    public SerializableImageClip(string path, IImageClip clip) : base(path, clip) {
        DiskPath = clip.DiskPath;
        CorrectionState = new SerializableCorrectionState(clip.CorrectionState);
    }

    public override IItem Instance(ILicense license) {
        return new ImageClip(license, this);
    }
}

/// <summary>
/// Reuses DiskPath and CorrectionState from the image clip; PlaybackRate is omitted when null.
/// </summary>
public class SerializableVideoClip : SerializableImageClip {
    
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Rational? PlaybackRate { get; init; }

    public SerializableVideoClip() { }

    public SerializableVideoClip(string path, IVideoClip clip) : base(path, clip) {
        PlaybackRate = clip.PlaybackRate;
    }

    public override IItem Instance(ILicense license) {
        return new VideoClip(license, this);
    }
}

[JsonDerivedType(typeof(SerializableExposure), "Exposure")]
[JsonDerivedType(typeof(SerializableTemperature), "Temperature")]
[JsonDerivedType(typeof(SerializableCustomEffect), "CustomEffect")]
[JsonDerivedType(typeof(SerializablePromptEffect), "PromptEffect")]
[JsonDerivedType(typeof(SerializablePresetPromptEffect), "PresetPromptEffect")]
public class SerializableEffect {

    /// <summary>
    /// A false Bypass is omitted, and a missing value reads back as false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Bypass { get; init; }

    public SerializableEffect() { }

    public SerializableEffect(IEffect effect) {
        Bypass = effect.Bypass;
    }
}

public class SerializableCustomEffect : SerializableEffect {

    public SerializableEffectControl[] Controls { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Source { get; init; }

    public SerializableCustomEffect() {
        Controls = Array.Empty<SerializableEffectControl>();
    }

    public SerializableCustomEffect(ICustomEffect effect) : base(effect) {
        Bypass = effect.Bypass;
        // Source is the SHA1 of the effect's source, or null when it has none; null is omitted,
        // and File skips such effects when collecting shaders.
        Source = !effect.Source.HasValue ? null : effect.Source.Value.GetSHA1();
        // Switch arms are tested in order, so range controls are matched first; any other control
        // kind keeps only its Id and restores no value.
        Controls = effect.Controls
            .Select<IControl, SerializableEffectControl>(control => control switch {
                IRangeControl rangeControl =>
                    new SerializableEffectRangeControl(rangeControl),
                ColorPicker colorControl =>
                    new SerializableEffectColorControl(colorControl),
                Choice choiceControl =>
                    new SerializableEffectChoiceControl(choiceControl),
                _ =>
                    new SerializableEffectControl(control)
            })
            .ToArray();
    }

    /// <summary>
    /// Builds the live effect from its source in the cache; a plain custom effect has no kind of
    /// its own to build, so it gives null.
    /// </summary>
    public virtual ICustomEffect? Instance(IEffectCache effectCache) => null;

    /// <summary>
    /// Values are matched to the live effect's controls by Id, e.g. a stored range "gain" = 0.5
    /// sets the range control with Id "gain"; Ids missing from the effect, or a stored kind that
    /// differs from the live control's kind, are skipped.
    /// </summary>
    protected void DeserialiseControlValues(ICustomEffect effect) {
        foreach (var control in Controls) {
            IControl? ctrl = effect.ControlById(control.Id);
            if (ctrl == null) {
                continue;
            }

            switch (control) {
            case SerializableEffectRangeControl rangeControl
            when ctrl is IRangeControl range:
                range.Value = rangeControl.Value;
                break;
            case SerializableEffectColorControl colorControl 
            when ctrl is ColorPicker color:
                color.Value = colorControl.Value;
                break;
            case SerializableEffectChoiceControl choiceControl
            when ctrl is Choice choice:
                choice.Value = choiceControl.Value;
                break;
            }
        }
    }
}

/// <summary>
/// These discriminators are written for each control and select the subclass when reading.
/// </summary>
[JsonDerivedType(typeof(SerializableEffectRangeControl),  "EffectRangeControl")]
[JsonDerivedType(typeof(SerializableEffectColorControl),  "EffectColorControl")]
[JsonDerivedType(typeof(SerializableEffectChoiceControl), "EffectChoiceControl")]
public class SerializableEffectControl {
    public string Id { get; init; }

    public SerializableEffectControl() {
        Id = string.Empty;
    }

    public SerializableEffectControl(IControl control) {
        Id = control.Id;
    }
}

public class SerializableEffectRangeControl : SerializableEffectControl {

    /// <summary>
    /// A value of 0 is omitted and reads back as 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public float Value { get; init; }

    public SerializableEffectRangeControl() {
        Value = default;
    }

    public SerializableEffectRangeControl(IRangeControl rangeControl) : base(rangeControl) {
        Value = rangeControl.Value;
    }
}

public class SerializableEffectColorControl : SerializableEffectControl {

    /// <summary>
    /// A default Color4, all components zero, is omitted and reads back the same.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Color4 Value { get; init; }

    public SerializableEffectColorControl() {
        Value = default;
    }
    
    public SerializableEffectColorControl(IColorControl colorControl) : base(colorControl) {
        Value = colorControl.Value;
    }
}

public class SerializableEffectChoiceControl : SerializableEffectControl {

    /// <summary>
    /// Choice index 0 is omitted and reads back as 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Value { get; init; }

    public SerializableEffectChoiceControl() {
        Value = default;
    }

    public SerializableEffectChoiceControl(Choice choiceControl) : base(choiceControl) {
        Value = choiceControl.Value;
    }
}
