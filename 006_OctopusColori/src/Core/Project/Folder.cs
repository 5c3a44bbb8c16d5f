/*
 * Holds an ordered list of child items and relays their change notifications up the tree. AddItems
 * subscribes to each child's PropertyChanged, and also to NestedItemsChanged and
 * NestedPropertyChanged when the child is a folder. Each relay re-raises the event from this
 * folder and calls OnChange, so any change deep in the tree reaches the root's OnChange. Serialize
 * writes a flat list: this folder's entry first, then each child under a path extended with this
 * folder's name.
 */
using System.ComponentModel;
using Octopus.Colori.Core.Actions;

namespace Octopus.Colori.Core.Project;

public class Folder : IFolder {
    
    public string Name { get; protected set; }
    /// <summary>
    /// The value behind this read-only list is a List&lt;IItem&gt;; AddItems and RemoveItems cast
    /// it in order to mutate it.
    /// </summary>
    public IReadOnlyList<IItem> Items { get; }

    public virtual IFolder? Parent { get; set; }

    public Guid Guid { get; }
    public Octopus.Colori.Core.IO.IMetadata? Metadata => null;
    public event IFolder.ItemsEventHandler? ItemsAdded;
    public event IFolder.ItemsEventHandler? ItemsRemoved;
    public event EventHandler? ItemsChanged;
    public event EventHandler? NestedItemsChanged;
    public event PropertyChangedEventHandler? NestedPropertyChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A fresh folder gets a new Guid; the serializable constructor keeps the stored Guid, so
    /// identity survives a save and load.
    /// </summary>
    public Folder(string name) {
        Name = name;
        Items = new List<IItem>();
        this.Guid = System.Guid.NewGuid();
    }

    public Folder(SerializableFolder serializable) {
        Name = serializable.Name;
        Items = new List<IItem>();
        this.Guid = serializable.Guid;
    }

    /// <summary>
    /// The drop becomes an Import action run through actions.Do, and the result of Do is returned.
    /// </summary>
    public virtual bool OnDragDrop(IActions actions, ILicense license, object sender, in DragDropPayload e, IRecentFiles recentImports) {
        return actions.Do(new Import(license, this, e.Files, recentImports));
    }
    
    /// <summary>
    /// items is enumerated up to three times (loop, AddRange, ToList), so a lazily produced
    /// sequence should be materialized before it is passed in.
    /// </summary>
    public void AddItems(IEnumerable<IItem> items, bool silent = false) {
        foreach (var item in items) {
            item.PropertyChanged += OnNestedPropertyChanged;
            if (item is IFolder folder) {
                folder.NestedItemsChanged += OnNestedItemsChanged;
                folder.NestedPropertyChanged += OnNestedPropertyChanged;
            }
            
            item.Parent = this;
        }

        ((List<IItem>)Items).AddRange(items);
        
        // Silent mode skips all four notifications, including OnChange, which File.Deserialize
        // relies on when it places loaded items.
        if (!silent) {
            ItemsAdded?.Invoke(items.ToList().AsReadOnly());
            ItemsChanged?.Invoke(this, EventArgs.Empty);
            NestedItemsChanged?.Invoke(this, EventArgs.Empty);
            OnChange(this, new PropertyChangedEventArgs(nameof(Items)));
        }
    }

    /// <summary>
    /// Only members of items that are currently children get unsubscribed and removed, but the
    /// removed event reports the whole items argument, and it is always raised.
    /// </summary>
    public void RemoveItems(IEnumerable<IItem> items) {
        ((List<IItem>)Items).RemoveAll(item => {
            if (items.Contains(item)) {
                item.PropertyChanged -= OnNestedPropertyChanged;
                if (item is IFolder folder) {
                    folder.NestedItemsChanged -= OnNestedItemsChanged;
                    folder.NestedPropertyChanged -= OnNestedPropertyChanged;
                }
                
                return true;
            }

            return false;
        });
        
        ItemsRemoved?.Invoke(items.ToList().AsReadOnly());
        ItemsChanged?.Invoke(this, EventArgs.Empty);
        NestedItemsChanged?.Invoke(this, EventArgs.Empty);
        OnChange(this, new PropertyChangedEventArgs(nameof(Items)));
    }

    /// <summary>
    /// The folder's own entry carries the parent's path; e.g. a folder "v1" serialized with "/"
    /// writes Path "/", and its children receive "/v1/".
    /// </summary>
    public virtual IReadOnlyCollection<SerializableItem> Serialize(string path) {
        var items = new List<SerializableItem> { new SerializableFolder(path, this) };
        
        path = path + Name + "/";
        
        foreach (var item in Items) {
            items.AddRange(item.Serialize(path));
        }
        
        return items;
    }

    /// <summary>
    /// NestedItemsChanged is re-raised with this folder as sender, while OnChange receives the
    /// original sender.
    /// </summary>
    private void OnNestedItemsChanged(object? sender, EventArgs e) {
        NestedItemsChanged?.Invoke(this, EventArgs.Empty);
        OnChange(sender, new PropertyChangedEventArgs(nameof(Items)));
    }

    private void OnNestedPropertyChanged(object? sender, PropertyChangedEventArgs e) {
        NestedPropertyChanged?.Invoke(this, e);
        OnChange(sender, e);
    }

    /// <summary>
    /// No-op hook; File overrides it to track unsaved changes.
    /// </summary>
    protected virtual void OnChange(object? sender, PropertyChangedEventArgs e) { }
}
