#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Elvatra.Common.DataTransfer;

#endregion

namespace Elvatra.Common.Utility;

/// <summary>
///     Tracks changes to new, deleted, modified, and unmodified items within a collection.
/// </summary>
/// <typeparam name="T"></typeparam>
public sealed class CollectionChangeTracker<T> : INotifyPropertyChanged
{
    /// <summary>
    /// Runs once per closed generic type, so a T that has neither a data contract nor a primitive
    /// type fails before any instance exists, rather than on the first snapshot.
    /// </summary>
    static CollectionChangeTracker()
    {
        SerializationUtility.CheckHasDataContractAttributeOrIsPrimitive<T>();
    }

    public CollectionChangeTracker()
        : this(SerializationUtility.CreateSerializer(typeof (T)))
    {
    }

    /// <summary>
    /// Every snapshot, comparison, clone and restored original goes through this serializer, so the
    /// same one has to be used for the whole life of the tracker.
    /// </summary>
    public CollectionChangeTracker(DataContractSerializer serializer)
    {
        Param.RequireNotNull(serializer, "serializer");
        this.serializer = serializer;
        itemsView = new CollectionChangeTrackerItemsView<T>(this);
        // The delegate is stored once so that the -= in DetachFromItemPropertyChanged removes the
        // same instance that += added. A new method-group conversion would be a different delegate
        // each time.
        itemPropertyChangedHandler = notifyPropertyChanged_PropertyChanged;
    }

    /// <summary>
    ///     Raised when the Items collection or any item in the collection, or any of its children, changes in any way. This
    ///     includes changes to the Items collection itself or changes to any property of any item.
    /// </summary>
    public event EventHandler<EventArgs> Changed;

    /// <summary>
    ///     Raised when an item is removed from Items.
    /// </summary>
    public event EventHandler<ItemRemovedEventArgs<T>> ItemRemoved;

    /// <summary>
    ///     Raised when an item is added to Items.
    ///     See also ItemChanged.
    /// </summary>
    public event EventHandler<ItemAddedEventArgs<T>> ItemAdded;

    /// <summary>
    ///     Raised when any property of any item changes.
    ///     See also ItemAdded.
    /// </summary>
    public event EventHandler<ItemChangedEventArgs<T>> ItemChanged;

    private PropertyChangedEventHandler propertyChanged;

    /// <summary>
    /// The keys are the items that were present when tracking began or that were later declared
    /// original, deleted ones included. The values are their serialized state at that point.
    /// Lookups use T's own equality, so the hash code and equality of T must not change while an
    /// item is tracked.
    /// </summary>
    private readonly Dictionary<T, byte[]> snapshots = new Dictionary<T, byte[]>();
    private readonly HashSet<T> deletedItems = new HashSet<T>();
    private readonly HashSet<T> newItems = new HashSet<T>();
    /// <summary>
    /// Items that raised PropertyChanged or failed a snapshot comparison but are not yet confirmed
    /// modified. When TypeAlwaysRaisesPropertyChangedEvents is false, every known modified item
    /// sits here instead of in definitelyModifiedItems.
    /// </summary>
    private readonly HashSet<T> possiblyModifiedItems = new HashSet<T>();
    /// <summary>
    /// Only filled when TypeAlwaysRaisesPropertyChangedEvents is true. It holds items whose
    /// difference from the snapshot was confirmed and has not been invalidated by a later
    /// PropertyChanged.
    /// </summary>
    private readonly HashSet<T> definitelyModifiedItems = new HashSet<T>();

    private readonly DataContractSerializer serializer;

    /// <summary>
    /// When this is true, an original item outside both modified sets is taken as unmodified
    /// without comparing bytes. Setting it on a type that changes silently makes those changes
    /// invisible.
    /// </summary>
    private bool typeAlwaysRaisesPropertyChangedEvents;
    private ObservableCollection<T> items;
    /// <summary>
    /// Set only around the indexer writes in the ReplaceItem methods. While it is set,
    /// items_CollectionChanged skips all set bookkeeping, because those methods update the sets
    /// themselves.
    /// </summary>
    private bool isChangeTrackingSuspended;
    private bool shouldRaiseEvents = true;
    private readonly CollectionChangeTrackerItemsView<T> itemsView;
    /// <summary>
    /// Incremented on every OnChanged call, even while events are suspended, so a caller can detect
    /// changes without handlers. It wraps on overflow only in an unchecked context.
    /// </summary>
    private int version;

    private readonly PropertyChangedEventHandler itemPropertyChangedHandler;

    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
    {
        add => propertyChanged = (PropertyChangedEventHandler) Delegate.Combine(propertyChanged, value);
        remove => propertyChanged = (PropertyChangedEventHandler) Delegate.Remove(propertyChanged, value);
    }

    /// <summary>
    ///     Gets or sets whether the type T always raises a PropertyChanged event when any property changes. If this is true,
    ///     certain internal optimizations are performed.
    /// </summary>
    public bool TypeAlwaysRaisesPropertyChangedEvents
    {
        get => typeAlwaysRaisesPropertyChangedEvents;
        set => typeAlwaysRaisesPropertyChangedEvents = value;
    }

    /// <summary>
    ///     Gets a version number that is incremented every time any part of this tracker changes. This includes the items
    ///     collection itself, the properties of any item in the collection, or the change sets of this tracker.
    /// </summary>
    public int Version => version;

    /// <summary>
    ///     Tracks a copy of the specified items. The specified collection is not stored. The existing tracking state is
    ///     replaced.
    /// </summary>
    public void TrackCopy(IEnumerable<T> itemsToTrack)
    {
        // A null argument goes through to Track(null), which drops the current collection when one
        // exists.
        Track(itemsToTrack != null ? itemsToTrack.ToObservable() : null);
    }

    /// <summary>
    ///     Tracks a new empty collection. The existing tracking state is replaced.
    /// </summary>
    public void TrackNewEmptyCollection()
    {
        Track(new ObservableCollection<T>());
    }

    /// <summary>
    /// Covers every tracked item: originals, both present and deleted, plus new items. Deleted
    /// originals have no PropertyChanged subscription, so attaching skips them.
    /// </summary>
    private IEnumerable<T> AllTrackedItems => snapshots.Keys.Concat(newItems);

    /// <summary>
    /// This has to run while items and the sets still describe the old state. Once they are
    /// replaced, the old subscriptions can no longer be found.
    /// </summary>
    private void DetachFromAllTrackedItems()
    {
        if (items != null)
        {
            items.CollectionChanged -= items_CollectionChanged;
        }
        foreach (var item in AllTrackedItems)
        {
            DetachFromItemPropertyChanged(item);
        }
    }

    private void AttachToAllTrackedItems()
    {
        if (items != null)
        {
            items.CollectionChanged += items_CollectionChanged;
        }
        foreach (var item in AllTrackedItems.Except(deletedItems))
        {
            AttachToItemPropertyChanged(item);
        }
    }

    /// <summary>
    /// The snapshots are taken now, so any later edit to an item is measured against its state at
    /// this moment.
    /// </summary>
    private void RecreateSnapshots()
    {
        snapshots.Clear();
        if (items != null)
        {
            foreach (var item in items)
            {
                // Add throws on duplicates, so an item that appears twice in the collection (by
                // T's equality) makes tracking fail.
                snapshots.Add(item, Serialize(item));
            }
        }
    }

    private byte[] Serialize(T item)
    {
        return SerializationUtility.ToByteArray(item, serializer);
    }

    /// <summary>
    /// Only valid for items that have a snapshot. Callers are expected to check
    /// WasOriginallyPresent first.
    /// </summary>
    private bool IsEqualToSnapshot(T item)
    {
        byte[] snapshot;
        if (!snapshots.TryGetValue(item, out snapshot))
        {
            throw new InvalidOperationException();
        }
        return SerializationUtility.AreEqual(serializer, snapshot, item);
    }

    /// <summary>
    ///     Tracks the specified items. The existing tracking state is replaced.
    /// </summary>
    public void Track(ObservableCollection<T> itemsToTrack)
    {
        // Tracking null when nothing is tracked is a no-op, so no events are raised for it.
        if (items == null && itemsToTrack == null)
        {
            return;
        }
        // Detach is called before items is reassigned, so the handlers on the previous collection
        // and its items are removed.
        DetachFromAllTrackedItems();
        items = itemsToTrack;
        RecreateSnapshots();
        deletedItems.Clear();
        newItems.Clear();
        definitelyModifiedItems.Clear();
        possiblyModifiedItems.Clear();
        AttachToAllTrackedItems();
        // Called before OnChanged so that view listeners see the new contents by the time Changed
        // fires.
        itemsView.Reset(shouldRaiseEvents);
        OnChanged();
        if (shouldRaiseEvents)
        {
            OnPropertyChanged("Items");
        }
    }

    /// <summary>
    ///     Clones an item using the serializer of this tracker.
    /// </summary>
    public T Clone(T item)
    {
        return SerializationUtility.Clone(item, serializer);
    }

    /// <summary>
    ///     Copies the state from another tracker, cloning all of its items. This is
    ///     primarily used to copy state after a save is complete.
    /// </summary>
    public void CopyStateFrom(CollectionChangeTracker<T> other)
    {
        Param.RequireNotNull(other, "other");
        if (other == this)
        {
            throw new ArgumentException("Cannot copy state from self", "other");
        }
        // Every tracked item of the other tracker is cloned once. The same clone is then reused
        // across all the sets, so an item that is both in items and in a set maps to one object
        // here too. The byte snapshots are shared, not copied.
        var dictionary = other.AllTrackedItems.ToDictionary(t => t, t => Clone(t));
        // The clones are made before anything is detached or cleared here, so a failure while
        // cloning leaves this tracker as it was.
        DetachFromAllTrackedItems();
        snapshots.Clear();
        foreach (var kvp in other.snapshots)
        {
            snapshots.Add(dictionary[kvp.Key], kvp.Value);
        }
        items = new ObservableCollection<T>();
        // other.items must not be null, otherwise this throws after the state above has already
        // been cleared.
        foreach (var item in other.items)
        {
            items.Add(dictionary[item]);
        }
        deletedItems.Clear();
        foreach (var item in other.deletedItems)
        {
            deletedItems.Add(dictionary[item]);
        }
        newItems.Clear();
        foreach (var item in other.newItems)
        {
            newItems.Add(dictionary[item]);
        }
        definitelyModifiedItems.Clear();
        foreach (var item in other.definitelyModifiedItems)
        {
            definitelyModifiedItems.Add(dictionary[item]);
        }
        possiblyModifiedItems.Clear();
        foreach (var item in other.possiblyModifiedItems)
        {
            possiblyModifiedItems.Add(dictionary[item]);
        }
        AttachToAllTrackedItems();
        itemsView.Reset(shouldRaiseEvents);
        OnChanged();
        if (shouldRaiseEvents)
        {
            OnPropertyChanged("Items");
        }
    }

    private void DetachFromItemPropertyChanged(T item)
    {
        var notifyPropertyChanged = item as INotifyPropertyChanged;
        if (notifyPropertyChanged != null)
        {
            notifyPropertyChanged.PropertyChanged -= itemPropertyChangedHandler;
        }
    }

    private void AttachToItemPropertyChanged(T item)
    {
        var notifyPropertyChanged = item as INotifyPropertyChanged;
        if (notifyPropertyChanged != null)
        {
            notifyPropertyChanged.PropertyChanged += itemPropertyChangedHandler;
        }
    }

    /// <summary>
    /// A new item has no snapshot, so it is never put into a modified set. Any change to an
    /// original item demotes it from definitely to possibly modified, because its new state has not
    /// been compared yet.
    /// </summary>
    private void notifyPropertyChanged_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        var item = (T) sender;
        if (!newItems.Contains(item))
        {
            possiblyModifiedItems.Add(item);
            definitelyModifiedItems.Remove(item);
        }
        OnChanged();
        OnItemChanged(item, e.PropertyName);
    }

    private void items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Both are left empty while tracking is suspended, so the event loops further down do
        // nothing in that case.
        IEnumerable<T> removedItems = EmptyEnumerator<T>.Instance;
        IEnumerable<T> addedItems = EmptyEnumerator<T>.Instance;
        if (!isChangeTrackingSuspended)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                    if (e.OldItems != null)
                    {
                        removedItems = e.OldItems.Cast<T>().ToArray();
                    }
                    if (e.NewItems != null)
                    {
                        addedItems = e.NewItems.Cast<T>().ToArray();
                    }
                    break;
                // A Reset carries no item lists. Removed and added items are therefore found by
                // comparing the live, non-deleted tracked set with the collection's current
                // contents.
                case NotifyCollectionChangedAction.Reset:
                {
                    var existingItems = new HashSet<T>(snapshots.Keys);
                    existingItems.UnionWith(newItems);
                    existingItems.ExceptWith(deletedItems);
                    removedItems = existingItems.Except(items).ToArray();
                    // Deferred query. It is evaluated here and again in the event loop below, and
                    // by then deletedItems has changed, but existingItems does not depend on it.
                    addedItems = items.Except(existingItems);
                }
                    break;
                // A move changes neither membership nor content, so no set needs updating.
                case NotifyCollectionChangedAction.Move:
                    break;
                default:
                    throw new NotSupportedException();
            }

            // Remove all removed items
            foreach (var item in removedItems)
            {
                // Detach from tracking
                newItems.Remove(item);
                definitelyModifiedItems.Remove(item);
                possiblyModifiedItems.Remove(item);
                // A new item that is removed simply stops existing. Only an original becomes
                // deleted.
                if (WasOriginallyPresent(item))
                {
                    deletedItems.Add(item);
                }
                DetachFromItemPropertyChanged(item);
            }
            foreach (var item in addedItems)
            {
                // Don't track already deleted items
                if (deletedItems.Remove(item))
                {
                    // We detached from property changed when this item was deleted. Now that we're reattaching, we need to see
                    // if we need to recheck for modifications.
                    AttachToItemPropertyChanged(item);
                    CheckForModificationsAndUpdateSets(item);
                }
                else
                {
                    // An original that is not deleted is already in the list, so reaching this
                    // branch means the same item is present twice.
                    if (WasOriginallyPresent(item))
                    {
                        throw new InvalidOperationException("Original item added twice");
                    }
                    if (!newItems.Add(item))
                    {
                        throw new InvalidOperationException("New item added twice");
                    }
                    AttachToItemPropertyChanged(item);
                }
            }
        }
        // The view gets every event, including those raised while change tracking is suspended, so
        // it stays in step with items.
        itemsView.HandleEvent(e, shouldRaiseEvents);
        if (!isChangeTrackingSuspended)
        {
            foreach (var item in removedItems)
            {
                OnItemRemoved(item);
            }
            foreach (var item in addedItems)
            {
                OnItemAdded(item);
            }
            OnChanged();
        }
    }

    private void OnItemAdded(T addedItem)
    {
        if (shouldRaiseEvents)
        {
            ItemAdded?.Invoke(this, new ItemAddedEventArgs<T>(addedItem));
        }
    }

    private void OnItemRemoved(T removedItem)
    {
        if (shouldRaiseEvents)
        {
            ItemRemoved?.Invoke(this, new ItemRemovedEventArgs<T>(removedItem));
        }
    }

    private void OnItemChanged(T changedItem, string propertyName)
    {
        if (shouldRaiseEvents)
        {
            ItemChanged?.Invoke(this, new ItemChangedEventArgs<T>(changedItem, propertyName));
        }
    }

    private void OnChanged()
    {
        version++;
        if (shouldRaiseEvents)
        {
            Changed?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged("HasChanges");
        }
    }

    /// <summary>
    ///     Suspends the events of this object. The change sets and item access methods will still
    ///     function as normal.
    ///     This is intended to be used to suspend all events during batch updates to this tracker, for performance reasons.
    ///     ResumeEvents raises reset and changed events afterwards.
    /// </summary>
    public void SuspendEvents()
    {
        shouldRaiseEvents = false;
    }

    /// <summary>
    ///     Resumes the events of this object, raises reset events on the items view, a changed event and a
    ///     property changed event with no property name to refresh all data.
    /// </summary>
    public void ResumeEvents()
    {
        shouldRaiseEvents = true;
        RaiseViewResetEvents();
        OnChanged();
        OnPropertyChanged();
    }

    /// <summary>
    ///     Returns the snapshot of an item, or throws an exception if it was not originally present.
    /// </summary>
    public T GetOriginalItemState(T item)
    {
        Param.RequireNotNull(item, "item");
        byte[] snapshot;
        if (!snapshots.TryGetValue(item, out snapshot))
        {
            throw new ArgumentException("item was not originally present");
        }
        return (T) SerializationUtility.FromByteArray(snapshot, serializer);
    }

    /// <summary>
    ///     Replaces an item with another item. Preserves the change tracking of the item as well as its position in the list.
    /// </summary>
    public void ReplaceItem(T item, T replacement)
    {
        Param.RequireNotNull(item, "item");
        Param.RequireNotNull(replacement, "replacement");
        if (items == null)
        {
            throw new InvalidOperationException("No items");
        }
        var index = items.IndexOf(item);
        if (index == -1)
        {
            throw new InvalidOperationException();
        }

        // We handle the notify events manually since firing the event doesn't keep snapshots,
        // newItems, etc. in sync while it's firing.
        isChangeTrackingSuspended = true;
        try
        {
            DetachFromItemPropertyChanged(item);
            items[index] = replacement;
            AttachToItemPropertyChanged(replacement);
        }
        finally
        {
            isChangeTrackingSuspended = false;
        }

        // The original's snapshot moves to the replacement, so the replacement is judged against
        // the item it took over from.
        if (WasOriginallyPresent(item))
        {
            definitelyModifiedItems.Remove(item);
            possiblyModifiedItems.Remove(item);
            var snapshot = snapshots[item];
            snapshots.Remove(item);
            snapshots.Add(replacement, snapshot);
            CheckForModificationsAndUpdateSets(replacement);
        }
        // A replaced new item stays new under its replacement. An item that is neither new nor
        // original is dropped from tracking.
        if (newItems.Remove(item))
        {
            newItems.Add(replacement);
        }
        OnChanged();
    }

    /// <summary>
    ///     Replaces an item with another item as if it were original and not modified. The replacement's current state
    ///     becomes its snapshot. It removes all internal references to the replaced item.
    /// </summary>
    public void ReplaceItemAsIfOriginal(T item, T replacement)
    {
        Param.RequireNotNull(item, "item");
        Param.RequireNotNull(replacement, "replacement");
        if (items == null)
        {
            throw new InvalidOperationException("No items");
        }
        // Only items outside items (deleted ones or ones already gone) skip the swap below, but
        // they still get a fresh snapshot.
        if (IsNew(item))
        {
            newItems.Remove(item);
        }
        else if (IsDeleted(item))
        {
            deletedItems.Remove(item);
            // A deleted item stays deleted under its replacement, but its original snapshot is
            // replaced by the replacement's current state.
            deletedItems.Add(replacement);
            snapshots.Remove(item);
        }
        else if (WasOriginallyPresent(item))
        {
            snapshots.Remove(item);
            definitelyModifiedItems.Remove(item);
            possiblyModifiedItems.Remove(item);
        }
        else
        {
            throw new InvalidOperationException("Item was not originally present or new");
        }
        // The replacement's current state becomes its snapshot, so it reads as unmodified.
        snapshots.Add(replacement, Serialize(replacement));
        var index = items.IndexOf(item);
        if (index != -1)
        {
            // We handle the notify events manually since firing the event doesn't keep snapshots,
            // newItems, etc. in sync while it's firing.
            isChangeTrackingSuspended = true;
            try
            {
                DetachFromItemPropertyChanged(item);
                items[index] = replacement;
                AttachToItemPropertyChanged(replacement);
            }
            finally
            {
                isChangeTrackingSuspended = false;
            }
        }
        OnChanged();
    }

    /// <summary>
    ///     Sets the state of an item to look like it was originally present. The item will not be in newItems
    ///     after the call. If the item was not new, it is marked as deleted.
    /// </summary>
    public void SetItemOriginallyPresent(T item)
    {
        Param.RequireNotNull(item, "item");
        if (items == null)
        {
            throw new InvalidOperationException("No items");
        }
        if (WasOriginallyPresent(item))
        {
            throw new ArgumentException("item was already originally present");
        }
        // The current state becomes the baseline. Adding throws if the item already has a
        // snapshot, but that case has already been rejected above.
        snapshots.Add(item, Serialize(item));
        if (IsNew(item))
        {
            newItems.Remove(item);
        }
        else
        {
            // An item that is neither new nor already known is treated as deleted, even when it is
            // in items.
            deletedItems.Add(item);
        }

        OnChanged();
    }

    /// <summary>
    ///     Sets the state of an item to look like it was not originally present. The item will not have a snapshot. A deleted
    ///     item is removed from deletedItems; any other item is added to newItems.
    /// </summary>
    public void SetItemNotOriginallyPresent(T item)
    {
        Param.RequireNotNull(item, "item");
        if (items == null)
        {
            throw new InvalidOperationException("No items");
        }
        if (!WasOriginallyPresent(item))
        {
            throw new ArgumentException("item was not originally present");
        }
        snapshots.Remove(item);
        definitelyModifiedItems.Remove(item);
        possiblyModifiedItems.Remove(item);
        if (IsDeleted(item))
        {
            deletedItems.Remove(item);
        }
        else
        {
            // An original that is still present becomes new. A deleted one disappears from
            // tracking entirely.
            newItems.Add(item);
        }
        OnChanged();
    }

    /// <summary>
    ///     Sets the original state of an item. The item must already have been originally present or
    ///     new. The snapshot will be
    ///     replaced with the specified state and the modified sets are updated.
    /// </summary>
    public void SetOriginalItemState(T item, T originalState)
    {
        Param.RequireNotNull(item, "item");
        Param.RequireNotNull(originalState, "originalState");
        if (!WasOriginallyPresent(item) && !IsNew(item))
        {
            throw new ArgumentException("item is not new or originally present");
        }
        var snapshot = Serialize(originalState);
        // The indexer is used rather than Add, so a new item gains a snapshot and an original's
        // snapshot is overwritten.
        snapshots[item] = snapshot;
        newItems.Remove(item);
        CheckForModificationsAndUpdateSets(item);
        OnChanged();
    }

    /// <summary>
    ///     Returns a list of all newly added items.
    /// </summary>
    public IList<T> GetNewItems()
    {
        return newItems.ToList();
    }

    /// <summary>
    ///     Returns a list of all deleted items.
    /// </summary>
    public IList<T> GetDeletedItems()
    {
        return deletedItems.ToList();
    }

    private IEnumerable<T> GetModifiedItemsEnumerable()
    {
        if (items != null)
        {
            if (items.Count == 0)
            {
                yield break;
            }
            // The definitely-modified items are trusted without comparison. Only the
            // possibly-modified ones are compared.
            if (typeAlwaysRaisesPropertyChangedEvents)
            {
                foreach (var item in definitelyModifiedItems)
                {
                    yield return item;
                }
                if (possiblyModifiedItems.Count > 0)
                {
                    // Iterates over a copy, because CheckForModificationsAndUpdateSets removes
                    // items from the set during enumeration.
                    foreach (var item in possiblyModifiedItems.ToList())
                    {
                        if (CheckForModificationsAndUpdateSets(item))
                        {
                            yield return item;
                        }
                    }
                }
            }
            else
            {
                // Without reliable events every present item has to be compared against its
                // snapshot. This copy also keeps items already yielded from being compared twice
                // in the second loop.
                var possiblyModifiedCopy = new HashSet<T>(possiblyModifiedItems);
                foreach (var item in possiblyModifiedCopy)
                {
                    // We checked for modifications here for all items in the set since not all possibly modified
                    // items are actually modified.
                    if (CheckForModificationsAndUpdateSets(item))
                    {
                        yield return item;
                    }
                }
                foreach (var item in items)
                {
                    if (!possiblyModifiedCopy.Contains(item) && IsModified(item))
                    {
                        yield return item;
                    }
                }
            }
        }
    }

    /// <summary>
    ///     Returns a list of all modified items.
    /// </summary>
    public IList<T> GetModifiedItems()
    {
        return GetModifiedItemsEnumerable().ToList();
    }

    /// <summary>
    ///     Returns a combined enumeration of all newly added and modified items. Avoids allocating a list.
    /// </summary>
    public IEnumerable<T> GetNewOrModifiedItems()
    {
        // Returns early so that no lazy enumeration starts when nothing can have changed.
        if (items == null || items.Count == 0 ||
            (typeAlwaysRaisesPropertyChangedEvents && newItems.Count == 0 && definitelyModifiedItems.Count == 0 &&
             possiblyModifiedItems.Count == 0))
        {
            return EmptyEnumerator<T>.Instance;
        }
        return newItems.Concat(GetModifiedItemsEnumerable());
    }

    /// <summary>
    ///     Gets the current change set containing all changes to all items.
    /// </summary>
    public ChangeSet<T> GetChanges()
    {
        return new ChangeSet<T>
        {
            NewItems = GetNewItems(),
            DeletedItems = GetDeletedItems(),
            ModifiedItems = GetModifiedItems(),
        };
    }

    /// <summary>
    ///     Gets the observable collection tracked by this tracker. This collection must be treated as readonly.
    /// </summary>
    public ObservableCollection<T> Items => items;

    /// <summary>
    ///     Gets whether this tracker or any object in it's collection has changes.
    /// </summary>
    public bool HasChanges
    {
        get
        {
            if (deletedItems.Count > 0 || newItems.Count > 0 || definitelyModifiedItems.Count > 0)
            {
                return true;
            }

            // If we aren't expecting item-level change events, we don't need to check any deeper.
            if (typeAlwaysRaisesPropertyChangedEvents && possiblyModifiedItems.Count == 0)
            {
                return false;
            }
            // Enumerating can move items between the modified sets as a side effect.
            return GetModifiedItemsEnumerable().Any();
        }
    }

    /// <summary>
    ///     Returns whether an item is newly added.
    /// </summary>
    public bool IsNew(T item)
    {
        Param.RequireNotNull(item, "item");
        return newItems.Contains(item);
    }

    /// <summary>
    ///     Returns whether an item has been deleted.
    /// </summary>
    public bool IsDeleted(T item)
    {
        Param.RequireNotNull(item, "item");
        return deletedItems.Contains(item);
    }

    /// <summary>
    ///     Returns whether an item has been modified. An item is only considered modified if it is not new or deleted.
    /// </summary>
    public bool IsModified(T item)
    {
        // We never report that a new or deleted item is modified
        if (IsDeleted(item) || !WasOriginallyPresent(item))
        {
            return false;
        }
        // If the type always raises notify events, we don't have to check for changes anytime an item is queried.
        // We just use the set of modifications that have been verified.
        if (typeAlwaysRaisesPropertyChangedEvents)
        {
            // A definite entry is cleared by any later PropertyChanged, so while it remains, the
            // earlier comparison still holds.
            if (definitelyModifiedItems.Contains(item))
            {
                return true;
            }
            if (!possiblyModifiedItems.Contains(item))
            {
                return false;
            }
        }
        // Comparing the serialized state against the snapshot costs a full serialization of the
        // item.
        return CheckForModificationsAndUpdateSets(item);
    }

    private bool CheckForModificationsAndUpdateSets(T item)
    {
        Param.RequireNotNull(item, "item");

        // Check if item was modified
        var isModified = !IsEqualToSnapshot(item);

        // Without trusted events a confirmed change stays in the possibly set, because an unseen
        // edit could revert it.
        if (isModified)
        {
            if (typeAlwaysRaisesPropertyChangedEvents)
            {
                definitelyModifiedItems.Add(item);
                possiblyModifiedItems.Remove(item);
            }
            else
            {
                possiblyModifiedItems.Add(item);
            }
        }
        else
        {
            definitelyModifiedItems.Remove(item);
            possiblyModifiedItems.Remove(item);
        }
        return isModified;
    }

    /// <summary>
    ///     Returns whether an item was in the initial list. The item does not have to be in Items. It could be deleted.
    ///     Deleting an item marks it as deleted, but does not remove it from this set.
    /// </summary>
    public bool WasOriginallyPresent(T item)
    {
        Param.RequireNotNull(item, "item");
        return snapshots.ContainsKey(item);
    }

    /// <summary>
    ///     Returns whether an item was originally present and is neither deleted nor modified. Equivalent to
    ///     WasOriginallyPresent() && !IsDeleted() && !IsModified().
    /// </summary>
    public bool IsOriginal(T item)
    {
        Param.RequireNotNull(item, "item");
        return WasOriginallyPresent(item) && !IsDeleted(item) && !IsModified(item);
    }

    /// <summary>
    ///     Returns whether an item is in the Items list and is not deleted. An item that was originally
    ///     present and was modified would be in this list. Equivalent to (IsNew() || (!IsDeleted() && WasOriginallyPresent()).
    /// </summary>
    public bool Contains(T item)
    {
        Param.RequireNotNull(item, "item");
        return IsNew(item) || (WasOriginallyPresent(item) && !IsDeleted(item));
    }

    /// <summary>
    ///     Provides access to an observable collection view of Items that also triggers reset events when
    ///     ResumeEvents is called. This is especially useful when the Items collection is being updated in batches.
    /// </summary>
    public ObservableCollection<T> ItemsView => itemsView;

    /// <summary>
    ///     Creates a forward-only view of the current items and all changes.
    /// </summary>
    public ObservableCollection<TOut> CreateView<TOut>(Func<T, TOut> mapForward)
    {
        return CreateView(mapForward, null);
    }

    /// <summary>
    ///     Creates a forward-and-back view of the current items and all changes.
    /// </summary>
    public ObservableCollection<TOut> CreateView<TOut>(Func<T, TOut> mapForward, Func<TOut, T> mapBack)
    {
        return new MappedCollection<TOut, T>(mapForward, mapBack, ItemsView);
    }

    /// <summary>
    ///     Creates a filtered view over the items of this tracker.
    /// </summary>
    public FilteredObservableCollection<T> CreateFilteredView(Func<T, bool> predicate)
    {
        return new FilteredObservableCollection<T>(ItemsView, predicate);
    }

    /// <summary>
    ///     Creates a filtered and forward-mapped view over the items of this tracker.
    /// </summary>
    public FilteredObservableCollection<TOut> CreateFilteredView<TOut>(Func<T, TOut> mapForward, Func<TOut, bool> predicate)
    {
        return CreateFilteredView(mapForward, null, predicate);
    }

    /// <summary>
    ///     Creates a filtered, forward-and-back-mapped view over the items of this tracker.
    /// </summary>
    public FilteredObservableCollection<TOut> CreateFilteredView<TOut>(Func<T, TOut> mapForward, Func<TOut, T> mapBack, Func<TOut, bool> predicate)
    {
        return new FilteredObservableCollection<TOut>(CreateView(mapForward, mapBack), predicate);
    }

    /// <summary>
    ///     Raises reset events on the items view.
    /// </summary>
    public void RaiseViewResetEvents()
    {
        if (shouldRaiseEvents)
        {
            itemsView.RaiseResetEvents();
        }
    }

    /// <summary>
    ///     Saves complete change state out to a stream. This preserves new, modified, and deleted state so
    ///     that it can be restored later. This does not include state for any listeners.
    /// </summary>
    public void SaveState(Stream stream)
    {
        Param.RequireNotNull(stream, "stream");
        // Capacity is the present items plus the deleted ones, which is the exact number of
        // entries written.
        var saveItems = new List<SavedItem>((items?.Count ?? 0) + deletedItems.Count);
        if (items != null)
        {
            foreach (var item in items)
            {
                var state = IsNew(item)
                    ? SavedItemState.New
                    : IsModified(item)
                        ? SavedItemState.Modified
                        : SavedItemState.Unmodified;

                saveItems.Add(
                    new SavedItem
                    {
                        State = state,
                        Original = state is SavedItemState.New or SavedItemState.Unmodified ? default : GetOriginalItemState(item),
                        Current = item
                    });
            }
        }
        foreach (var item in deletedItems)
        {
            saveItems.Add(new SavedItem { State = SavedItemState.Deleted, Original = GetOriginalItemState(item), Current = item });
        }
        // Writes binary XML with no dictionary. LoadState must read the same format.
        using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream, null, null, false))
        {
            var savedStateSerializer = SerializationUtility.CreateSerializer(typeof (SavedState));
            savedStateSerializer.WriteObject(writer, new SavedState { Items = saveItems });
        }
    }

    /// <summary>
    ///     Loads complete change state from the specified stream. This restores new, modified, and deleted state.
    ///     The existing state is lost.
    /// </summary>
    public void LoadState(Stream stream)
    {
        Param.RequireNotNull(stream, "stream");
        SavedState savedState;
        // The Max quotas lift the reader's size limits, so large saved states can be loaded.
        using (var reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
        {
            savedState = (SavedState) SerializationUtility.CreateSerializer(typeof (SavedState)).ReadObject(reader);
        }
        // Detach happens before the sets are cleared, while the old items can still be enumerated.
        DetachFromAllTrackedItems();
        items = new ObservableCollection<T>();
        snapshots.Clear();
        deletedItems.Clear();
        newItems.Clear();
        possiblyModifiedItems.Clear();
        definitelyModifiedItems.Clear();
        foreach (var restoredItem in savedState.Items)
        {
            if (restoredItem.State == SavedItemState.Deleted)
            {
                deletedItems.Add(restoredItem.Current);
            }
            else
            {
                items.Add(restoredItem.Current);
            }
            if (restoredItem.State == SavedItemState.New)
            {
                newItems.Add(restoredItem.Current);
            }
            else
            {
                // An unmodified item's snapshot is rebuilt from its current state. Modified and
                // deleted items use the stored original.
                snapshots.Add(restoredItem.Current, Serialize(restoredItem.State == SavedItemState.Unmodified ? restoredItem.Current : restoredItem.Original));
            }
            if (restoredItem.State == SavedItemState.Modified)
            {
                // A restored modified item counts as confirmed only when events are trusted, which
                // matches how CheckForModificationsAndUpdateSets files it.
                if (typeAlwaysRaisesPropertyChangedEvents)
                {
                    definitelyModifiedItems.Add(restoredItem.Current);
                }
                else
                {
                    possiblyModifiedItems.Add(restoredItem.Current);
                }
            }
        }
        AttachToAllTrackedItems();
        itemsView.Reset(shouldRaiseEvents);
        OnChanged();
        if (shouldRaiseEvents)
        {
            OnPropertyChanged("Items");
        }
    }

    private void OnPropertyChanged()
    {
        OnPropertyChanged(null);
    }

    private void OnPropertyChanged(string propertyName)
    {
        propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Compiled only in DEBUG builds. It lists the rules the sets must keep: snapshots and newItems
    /// are disjoint, every present item is in one of them, and deleted and modified items all have
    /// snapshots.
    /// </summary>
    [Conditional("DEBUG")]
    private void CheckInvariants()
    {
        foreach (var key in snapshots.Keys)
        {
            if (IsNew(key))
            {
                throw new InvalidOperationException("item is in both snapshots and newItems");
            }
        }
        if (items != null)
        {
            foreach (var item in items)
            {
                if (IsDeleted(item))
                {
                    throw new InvalidOperationException("item is in both items and deletedItems");
                }
                if (!WasOriginallyPresent(item) && !IsNew(item))
                {
                    throw new InvalidOperationException("item is in neither of snapshots or newItems");
                }
            }
        }
        foreach (var item in deletedItems)
        {
            if (!WasOriginallyPresent(item))
            {
                throw new InvalidOperationException("item is in deleted but not snapshots");
            }
            if (possiblyModifiedItems.Contains(item))
            {
                throw new InvalidOperationException("deleted item still in possiblyModifiedItems");
            }
            if (definitelyModifiedItems.Contains(item))
            {
                throw new InvalidOperationException("deleted item still in definitelyModifiedItems");
            }
        }
        foreach (var item in definitelyModifiedItems)
        {
            if (!WasOriginallyPresent(item))
            {
                throw new InvalidOperationException("item is in definitelyModifiedItems but not snapshots");
            }
            if (possiblyModifiedItems.Contains(item))
            {
                throw new InvalidOperationException("item is both possiblyModifiedItems and definitelyModifiedItems");
            }
        }
        foreach (var item in possiblyModifiedItems)
        {
            if (!WasOriginallyPresent(item))
            {
                throw new InvalidOperationException("item is in possiblyModifiedItems but not snapshots");
            }
        }
        if (!typeAlwaysRaisesPropertyChangedEvents && definitelyModifiedItems.Count > 0)
        {
            throw new InvalidOperationException("definitelyModifiedItems should be empty");
        }
        if (items != null && typeAlwaysRaisesPropertyChangedEvents)
        {
            foreach (var item in items)
            {
                if (WasOriginallyPresent(item))
                {
                    var isModified = !IsEqualToSnapshot(item);
                    var possiblyModified = possiblyModifiedItems.Contains(item);
                    var definitelyModified = definitelyModifiedItems.Contains(item);
                    if (possiblyModified && definitelyModified)
                    {
                        throw new InvalidOperationException("Item is in both modified sets");
                    }
                    if (definitelyModified && !isModified)
                    {
                        throw new InvalidOperationException("Item is in definitelyModifiedItems but not modified");
                    }
                    if (isModified && !definitelyModified && !possiblyModified)
                    {
                        throw new InvalidOperationException("Item is modified but not in either modified set");
                    }
                }
            }
        }
    }

    [DataContract(Namespace = "", Name = nameof (SavedState))]
    private class SavedState
    {
        [DataMember]
        public IList<SavedItem> Items { get; set; }
    }

    [DataContract(Namespace = "", Name = nameof (SavedItem))]
    private class SavedItem
    {
        [DataMember]
        public SavedItemState State { get; set; }

        [DataMember]
        public T Original { get; set; }

        [DataMember]
        public T Current { get; set; }
    }

    [DataContract(Namespace = "", Name = "SavedItemState")]
    private enum SavedItemState
    {
        /// <summary>
        /// None is never written by SaveState. LoadState treats it like an unmodified original that
        /// is not deleted.
        /// </summary>
        [EnumMember(Value = "X")]
        None,

        [EnumMember(Value = "N")]
        New,

        [EnumMember(Value = "M")]
        Modified,

        [EnumMember(Value = "U")]
        Unmodified,

        [EnumMember(Value = "D")]
        Deleted
    }
}
