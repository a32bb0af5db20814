using System.ComponentModel;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Xml;

namespace Elvatra.Common.Utility
{
    /// <summary>
    /// Represents an item that can be tracked for changed.
    /// Note the both T and all of its public properties must have the DataContractAttribute and all public properties must have the DataMemberAttribute.
    /// </summary>
    /// <typeparam name="T">The type of item to track</typeparam>
    public sealed class ChangeTracker<T> : INotifyPropertyChanged, IDataErrorInfo
    {
        [DataContract(Namespace = "", Name = "SavedItem")]
        class SavedState
        {
            [DataMember]
            public T Original { get; set; }

            [DataMember]
            public T Current { get; set; }
        }

        static ChangeTracker()
        {
            // Running the check in the static constructor means a T without DataContractAttribute
            // fails the first time the type is used, before any instance exists.
            SerializationUtility.CheckHasDataContractAttribute<T>();
        }

        /// <summary>
        /// Creates a ChangeTracker instance without an item in it.
        /// </summary>
        public ChangeTracker()
            : this(SerializationUtility.CreateSerializer(typeof(T)))
        {
        }

        /// <summary>
        /// Creates a ChangeTracker instance without an item in it and a custom DataContractSerializer.
        /// </summary>
        /// <param name="serializer">The DataContractSerializer to use to serialize/deserialize the T.</param>
        public ChangeTracker(DataContractSerializer serializer)
        {
            Param.RequireNotNull(serializer, "serializer");

            this.serializer = serializer;

            // The initial snapshot is of default(T), so a tracker with no item compares against
            // that value and reports no changes until an item is tracked.
            snapshot = this.Serialize(default(T));
            this.cachedHasChanges = false;
        }

        /// <summary>
        /// Creates a ChangeTracker instance tracking the specified item.
        /// </summary>
        /// <param name="toTrack">The item to track.</param>
        public ChangeTracker(T toTrack)
            : this(toTrack, SerializationUtility.CreateSerializer(typeof(T)))
        {
        }

        /// <summary>
        /// Creates a ChangeTracker instance tracking the specified item and with a custom DataContractSerializer.
        /// </summary>
        /// <param name="toTrack">The item to track.</param>
        /// <param name="dataContractSerializer">The DataContractSerializer to use to serialize/deserialize the T.</param>
        public ChangeTracker(T toTrack, DataContractSerializer dataContractSerializer)
            : this(dataContractSerializer)
        {
            this.Track(toTrack, true);
        }

        private readonly DataContractSerializer serializer;
        private T trackedItem;
        private byte[] snapshot;

        private bool typeAlwaysRaisesPropertyChangedEvents;
        private bool? cachedHasChanges;

        private PropertyChangedEventHandler propertyChanged;
        
        /// <summary>
        /// Fires when a property changed event is raised by the tracked item.
        /// </summary>
        public event PropertyChangedEventHandler ItemPropertyChanged;

        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { propertyChanged += value; }
            remove { propertyChanged -= value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Item type always raises property changed events.
        /// If true, the HasChanges value is cached and only recomputed after the tracked item raises a property changed event
        /// or after Track has been called without resetting the original item.
        /// </summary>
        public bool TypeAlwaysRaisesPropertyChangedEvents
        {
            get { return typeAlwaysRaisesPropertyChangedEvents; }
            set { typeAlwaysRaisesPropertyChangedEvents = value; }
        }

        private byte[] Serialize(T item)
        {
            return SerializationUtility.ToByteArray(item, serializer);
        }

        /// <summary>
        /// Tracks the specified item and optionally sets it as the new original state.        
        /// </summary>
        /// <param name="toTrack">The item to track.</param>
        /// <param name="resetOriginal">Whether or not to reset the original state to the specified item.</param>
        public void Track(T toTrack, bool resetOriginal)
        {
            // The handler has to be taken off the old item before the field is replaced; otherwise
            // the old item would keep raising change events on this tracker and keep it reachable.
            var observable = this.trackedItem as INotifyPropertyChanged;
            if (observable != null) // stop listening to the old item
                observable.PropertyChanged -= this.trackedItem_PropertyChanged;

            this.trackedItem = toTrack;

            observable = this.trackedItem as INotifyPropertyChanged;
            if (observable != null) // listen to the new one
                observable.PropertyChanged += this.trackedItem_PropertyChanged;

            // After a reset the snapshot equals the new item, so no changes is known without
            // comparing. Without a reset the cached result is cleared and worked out again on the
            // next read.
            if (resetOriginal)
            {
                this.snapshot = this.Serialize(toTrack);
                this.cachedHasChanges = false;
            }
            else
                this.cachedHasChanges = null;

            this.OnPropertyChanged("Item");
            this.OnPropertyChanged("HasItem");
            this.OnPropertyChanged("HasChanges");
            this.OnPropertyChanged("Error");
            this.OnItemPropertyChanged();
        }

        private void trackedItem_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Any property change on the item may change the comparison, so the cached value is
            // cleared before anyone is told; with TypeAlwaysRaisesPropertyChangedEvents set, this
            // event is the only thing that refreshes HasChanges.
            this.cachedHasChanges = null;
            this.OnPropertyChanged("HasChanges");
            this.OnPropertyChanged("Error");
            this.OnItemPropertyChanged(args);
        }

        private void OnItemPropertyChanged()
        {
            this.OnItemPropertyChanged(ObservableLinq.AllPropertiesChangedEventArgs);
        }

        private void OnItemPropertyChanged(PropertyChangedEventArgs args)
        {
            if (ItemPropertyChanged != null)
                ItemPropertyChanged(this, args);
        }

        /// <summary>
        /// Gets the item being tracked or, if assigned, tracks the item being assigned.  Same as calling Track(item, true).
        /// </summary>
        public T Item
        {
            get { return trackedItem; }
            set { this.Track(value, true); }
        }

        /// <summary>
        /// Returns true if the tracked item is not null.
        /// </summary>
        public bool HasItem
        {
            get { return trackedItem != null; }
        }

        /// <summary>
        /// Retrurn true if the tracked item has changes from the (potentially) stored original value.
        /// </summary>
        public bool HasChanges
        {
            get
            {
                // When the type might change without raising events, the cache can't be relied on,
                // so the serialized comparison is done on every read.
                if (!this.typeAlwaysRaisesPropertyChangedEvents)
                    return this.GetHasChanges();

                if (!this.cachedHasChanges.HasValue)
                {
                    this.cachedHasChanges = this.GetHasChanges();
                }

                return (bool)cachedHasChanges;
            }
        }

        private bool GetHasChanges()
        {
            // Change detection compares serialized forms, so only members the serializer writes
            // count, and each uncached call serializes the whole item.
            return !SerializationUtility.AreEqual(this.serializer, snapshot, this.trackedItem);
        }

        /// <summary>
        /// Gets the original state of the item being tracked.
        /// </summary>
        /// <returns>The original state of the item being tracked.</returns>
        public T GetOriginalItemState()
        {
            // The snapshot is deserialized on each call, so every caller gets its own separate
            // copy of the original.
            return (T)SerializationUtility.FromByteArray(snapshot, serializer);
        }

        /// <summary>
        /// Clones the current tracked item.  (Equivalent to a deep copy).
        /// </summary>
        /// <returns>The cloned item.</returns>
        public T CloneCurrentItem()
        {
            return this.Clone(this.trackedItem);
        }

        /// <summary>
        /// Creates a deap copy of the specified item.  Note that this method is not thread-safe and should
        /// not be called simultaneously by multiple threads for the same instance of ChangeTracker.
        /// </summary>
        /// <param name="item">The item to clone.</param>
        /// <returns>A clone of the specified item.</returns>
        public T Clone(T item)
        {
            return SerializationUtility.Clone(item, serializer);
        }

        /// <summary>
        /// Assigns the original state of the ChangeTracker without affecting the tracked item.  This is useful if you're building a new item
        /// and you don't care about seeing up its Item property until it is ready or you've done something to the tracked item to change the
        /// underlying value equality, in which case you need to reset the original state.
        /// </summary>
        /// <param name="originalState">The item state that should be considered the original state for change tracking.</param>
        public void SetOriginalItemState(T originalState)
        {
            Param.RequireNotNull(originalState, "originalState");
            // The tracked item stays as it is; only the baseline moves, so the cached result is
            // cleared instead of being set to false.
            this.snapshot = this.Serialize(originalState);
            this.cachedHasChanges = null;
            this.OnPropertyChanged("HasChanges");
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (this.propertyChanged != null)
                this.propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Saves the state (the original and the current) of the item being tracked to a stream.
        /// </summary>
        /// <param name="stream">The stream to write to</param>
        public void SaveState(Stream stream)
        {
            Param.RequireNotNull(stream, "stream");

            // ownsStream false leaves the caller's stream open after the writer is disposed.
            using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream, null, null, ownsStream: false))
            {
                // The original is stored as a deserialized copy of the snapshot, and the current
                // item is stored as it is now.
                var savedState = new SavedState() {Original = this.GetOriginalItemState(), Current = this.Item};
                var outerSerializer = SerializationUtility.CreateSerializer(typeof(SavedState));
                outerSerializer.WriteObject(writer, savedState);
            }
        }

        /// <summary>
        /// Loads the state (the original and the current) of the item being tracked from a stream which had been
        /// previously saved out via the SaveState method.
        /// </summary>
        /// <param name="stream">The stream to read from.</param>
        public void LoadState(Stream stream)
        {
            Param.RequireNotNull(stream, "stream");

            SavedState state;
            // The maximum quotas let large saved states be read without size-limit failures.
            using (var reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
            {
                var outerSerializer = SerializationUtility.CreateSerializer(typeof(SavedState));
                state = (SavedState)outerSerializer.ReadObject(reader);
            }

            // The snapshot is rebuilt from the loaded original before Track runs, and Track is
            // passed false so it keeps that snapshot as the baseline rather than the current item.
            this.snapshot = this.Serialize(state.Original);
            this.Track(state.Current, false);
        }

        public string Error
        {
            get { return ((IDataErrorInfo)this)[null]; }
        }

        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                // A null or empty column name, or "Item", returns the tracked item's own error;
                // any other column returns null.
                if (string.IsNullOrEmpty(columnName) || columnName == "Item")
                {
                    var errorInfo = this.Item as IDataErrorInfo;
                    if (errorInfo != null)
                        return errorInfo.Error;
                }

                return null;
            }
        }
    }
}
