/*
 * Defines the project tree: items have a name, a parent folder, a Guid and metadata, and folders
 * hold items and raise add, remove and change events. Clips are items backed by a disk path; they
 * report a ClipStatus and validity. Touch, Validate and ReadMetadata each return an Error, and
 * ReadMetadata takes an optional frame. Each clip builds its own IPlayback from compute, audio and
 * presentation contexts. Items serialize to SerializableItem collections, IFileContent writes
 * itself into a ZipArchive, and ISerializableClip holds a clip's paths, identity and correction
 * state.
 */
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.IO;
using Octopus.Colori.Core.IO.Image;
using Octopus.Colori.Core.IO.Video;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Correction;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using OpenTK.Mathematics;
using System.ComponentModel;
using System.IO.Compression;
using Audio = Octopus.Colori.Audio;

namespace Octopus.Colori.Core.Project
{
    /// <summary>
    /// Healthy, Locked and Published share Ok's value, and MissingFiles and Unlocatable share
    /// Missing's, so they compare equal and cannot be told apart once stored.
    /// </summary>
    public enum ClipStatus
    {
        Pending,
        Unsupported,
        Missing,
        BadFile,
        Ok,
        Healthy = Ok,
        Locked = Ok,
        Published = Ok,
        MissingFiles = Missing,
        Unlocatable = Missing,
    }

    public interface IClip: IItem
    {
        ClipStatus Status { get; }
        string DiskPath { get; }
        Essence Essence { get; }
        bool Valid { get; }
        Container Container { get; }

        /// <summary>
        /// Updates the clip with the latest file system modification time
        /// </summary>
        /// <returns>
        /// The error outcome of the update
        /// </returns>
        Error Touch();

        Error Validate(ILicense license);
        
        /// <summary>
        /// The frame argument defaults to null, so callers may omit it.
        /// </summary>
        Error ReadMetadata(ILicense license, uint? frame = default);

        IPlayback CreatePlayback(GPU.Compute.IContext computeContext, Audio.IContext audioContext, SynchronizationContext presentationContext);
    }

    public interface IFileContent
    {
        string Path { get; }
        void Serialize(ZipArchive archive);
    }

    public interface IFolder : IItem
    {
        IReadOnlyList<IItem> Items { get; }

        /// <summary>
        /// ItemsAdded and ItemsRemoved share this delegate, so handlers receive the list of items
        /// involved.
        /// </summary>
        delegate void ItemsEventHandler(IReadOnlyList<IItem> item);

        bool OnDragDrop(IActions actions, ILicense license, object sender, in DragDropPayload e, IRecentFiles recentImports);
        
        void AddItems(IEnumerable<IItem> items, bool silent = false);

        void RemoveItems(IEnumerable<IItem> items);

        event ItemsEventHandler ItemsAdded, ItemsRemoved;
        event EventHandler ItemsChanged, NestedItemsChanged;

        event PropertyChangedEventHandler NestedPropertyChanged;
    }

    public interface IImageClip : IClip
    {
        Correction.IState CorrectionState { get; }
    }
    public interface IItem : INotifyPropertyChanged
    {
        string Name { get; }

        IFolder Parent {get; set; }
        Guid Guid { get; }
        IO.IMetadata Metadata { get; }

        IReadOnlyCollection<SerializableItem> Serialize(string path);
    }

    public interface ISerializableClip
    {
        string Path { get; }
        string Name { get; }
        Guid Guid { get; }
        string DiskPath { get; }

        SerializableCorrectionState CorrectionState { get; }
    }

    public interface IVideoClip: IClip, IImageClip, IItem
    {
        Maths.Rational? PlaybackRate { get; set; }

        event EventHandler<IVideoClip> PlaybackRateChanged;
    }
}
