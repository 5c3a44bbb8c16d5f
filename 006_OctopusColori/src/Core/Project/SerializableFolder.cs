namespace Octopus.Colori.Core.Project;

/// <summary>
/// [Situation:] Serializable version of IFolder / Folder.
/// </summary>
public class SerializableFolder : SerializableItem
{
    public SerializableFolder() { }
    public SerializableFolder(string path, IFolder folder) : base(path, folder) { }

    /// <summary>
    /// The license is not used; a folder needs only its serialised fields.
    /// </summary>
    public override IItem Instance(ILicense license) => new Folder(this);
}
