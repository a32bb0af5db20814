/*
 * Holds one mergeable item collection per lookup id, each in the array slot for that id, and moves
 * them to and from the binary update format. Subclasses register their own collections first, then
 * fill the remaining ids from the type mapping. The manager asks this model for update requests,
 * feeds either the server response or a cached file to MergeUpdates, and writes the cache with
 * SerializeData, which uses the same serializer so its output can be merged back in. Merging runs
 * under mergeLock, and listeners are notified only after that lock is released.
 */
#nullable enable

namespace Elvatra.Common.Lookups;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Elvatra.Common.Utility;

public abstract partial class LookupModelBase
{
    /// <summary>
    /// Indexed by lookup id; a null slot means no collection is registered for that id.
    /// </summary>
    private readonly IMergeableLookupItems[] lookupsById;
    private readonly LookupIdToTypeMappingBase lookupIdToTypeMapping;
    private readonly LookupUpdateSerializer lookupUpdateSerializer;
    private readonly object mergeLock = new();
    /// <summary>
    /// Becomes true once any lookup arrives through MergeUpdates and false again on Clear; the
    /// manager skips saving the cache while it is false.
    /// </summary>
    private bool isAnyDataLoaded;

    /// <summary>
    /// Items are serialized with the library's own serializers, at the latest format version.
    /// Subclasses register their collections, then call RegisterMissingLookupCollections.
    /// </summary>
    protected LookupModelBase(LookupIdToTypeMappingBase lookupIdToTypeMapping)
    {
        Param.RequireNotNull(lookupIdToTypeMapping, nameof(lookupIdToTypeMapping));

        this.lookupIdToTypeMapping = lookupIdToTypeMapping;
        // The array has MaximumLookupId slots, so only ids from 0 to MaximumLookupId - 1 can be
        // stored.
        this.lookupsById = new IMergeableLookupItems[lookupIdToTypeMapping.MaximumLookupId];
        this.lookupUpdateSerializer = new LookupUpdateSerializer(lookupIdToTypeMapping,
            new DynamicLookupItemSerializerFactory(LookupItemSerializerFactory.LatestSerializationVersion));
    }

    protected void RegisterLookupCollection(int lookupId, ILookupItems items)
    {
        Param.RequireNotNull(items, nameof(items));

        // Throws for an id the mapping does not know.
        this.lookupIdToTypeMapping.GetTypeForLookupId(lookupId);
        // Registering the same id twice throws, which is why RegisterMissingLookupCollections only
        // fills empty slots.
        if (this.lookupsById[lookupId] != null)
        {
            throw new InvalidOperationException("A collection is already registered for lookupId " + lookupId);
        }

        // The cast throws InvalidCastException if the collection does not also implement
        // IMergeableLookupItems.
        this.lookupsById[lookupId] = (IMergeableLookupItems)items;
    }

    private ILookupItems GetLookupItemsUntyped(int lookupId) => this.GetMergeableLookupItems(lookupId);

    private IMergeableLookupItems GetMergeableLookupItems(int lookupId)
    {
        // An id outside the array, or one with no registered collection, throws instead of
        // returning null, so a stream or caller naming an unregistered lookup fails here.
        if (lookupId < 0 || lookupId >= this.lookupsById.Length || this.lookupsById[lookupId] == null)
        {
            throw new InvalidOperationException("No lookup collection is registered for lookupId " + lookupId);
        }

        return this.lookupsById[lookupId];
    }

    /// <summary>
    /// Lazily yields the registered collections in ascending id order, skipping empty slots.
    /// </summary>
    private IEnumerable<IdAndItems> GetAllMergeableLookupItems()
    {
        for (int lookupId = 0; lookupId < this.lookupsById.Length; lookupId++)
        {
            if (this.lookupsById[lookupId] != null)
            {
                yield return new IdAndItems(lookupId, this.lookupsById[lookupId]);
            }
        }
    }

    /// <summary>
    /// Asks for the rows newer than those held, per lookup.
    /// </summary>
    internal byte[] CreateUpdateRequests()
    {
        // Each request carries the lookup id, the greatest row version held and the table version,
        // sent together with the serializer's combined type hash.
        return LookupUpdateRequestSerializer.Serialize(this.lookupUpdateSerializer.CombinedTypeHash,
            this.GetAllMergeableLookupItems()
                .Select(x => new LookupUpdateRequest(x.LookupId, x.Items.GreatestRowVersion, x.Items.TableVersion))
                .ToList());
    }

    /// <summary>
    /// Asks for every lookup in full.
    /// </summary>
    internal byte[] CreateForceFullUpdateRequests()
    {
        // Sends row version 0 and an empty table version for every registered lookup, in place of
        // the values actually held.
        return LookupUpdateRequestSerializer.Serialize(this.lookupUpdateSerializer.CombinedTypeHash,
            this.GetAllMergeableLookupItems()
                .Select(x => new LookupUpdateRequest(x.LookupId, 0, Guid.Empty))
                .ToList());
    }
    
    /// <summary>
    /// Must run after the subclass's own registrations. It creates a collection from the mapping
    /// only for ids whose slot is still empty, so earlier registrations are kept and no duplicate
    /// registration throws.
    /// </summary>
    protected void RegisterMissingLookupCollections()
    {
        var lookupItemCollectionFactory = new LookupItemCollectionFactory();
        
        foreach (var pair in this.lookupIdToTypeMapping)
        {
            if (this.lookupsById[pair.Key] == null)
            {
                this.RegisterLookupCollection(pair.Key, this.lookupIdToTypeMapping.Create<ILookupItems>(pair.Key, lookupItemCollectionFactory));
            }
        }
    }

    protected LookupItemCollection<TLookupItem> GetLookupItems<TLookupItem>(int lookupId)
        where TLookupItem : LookupItem, new()
    {
        // Throws when the collection registered for the id holds a different item type than
        // TLookupItem.
        if (this.GetLookupItemsUntyped(lookupId) is LookupItemCollection<TLookupItem> typed)
        {
            return typed;
        }

        throw new InvalidOperationException("Cannot cast lookups for [" + lookupId + "] to LookupItemCollection of " + typeof(TLookupItem));
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void MergeUpdates(Stream updateStream)
    {
        Param.RequireNotNull(updateStream, nameof(updateStream));

        // file header is checked, but sometimes it has no changes
        if (updateStream.CanSeek && updateStream.Position == updateStream.Length)
        {
            return;
        }
        
        var lookupIdsWithModifications = new List<int>();
        
        // Deserializing and merging both happen under mergeLock, the same object exposed as
        // MergeLock.
        lock (this.mergeLock)
        {
            var lookupsIdDeserialized = this.LookupUpdateSerializer.Deserialize(updateStream);

            foreach (var lookupIdDeserialized in lookupsIdDeserialized) {
                // Set for every lookup present in the stream, even when its merge changes nothing.
                this.isAnyDataLoaded = true;

                // Merge reports through isModified whether the collection changed; only those ids
                // are reset and notified.
                this.GetMergeableLookupItems(lookupIdDeserialized.LookupId)
                    .Merge(lookupIdDeserialized.Version, lookupIdDeserialized.Items, lookupIdDeserialized.PrimaryKeys,
                        out var isModified);

                if (isModified) {
                    lookupIdsWithModifications.Add(lookupIdDeserialized.LookupId);
                }
            }
            
            if (lookupIdsWithModifications.Count > 0)
            {
                this.ResetNoEvents(lookupIdsWithModifications);
            }
        }
        
        if (lookupIdsWithModifications.Count > 0)
        {
            // ResetRaiseEvents is potentially blocking (user code), and also re-enters the lock
            // you cannot be holding a lock around this call otherwise you'll deadlock
            this.RaiseResetEvents(lookupIdsWithModifications);
        }
    }

    /// <summary>
    /// Resets each listed collection without raising events; an unregistered id throws.
    /// </summary>
    protected virtual void ResetNoEvents(IEnumerable<int> lookupIds)
    {
        Param.RequireNotNull(lookupIds, nameof(lookupIds));

        foreach (int lookupId in lookupIds)
        {
            this.GetMergeableLookupItems(lookupId).ResetNoEvents();
        }
    }

    protected virtual void RaiseResetEvents(IEnumerable<int> lookupIds)
    {
        Param.RequireNotNull(lookupIds, nameof(lookupIds));
        
        var actionsToCall = new List<Action>();
        
        // Non-weak reset events fire per collection in the order of the list, while weak listeners
        // are only collected here and run after every collection has been processed.
        foreach (int lookupId in lookupIds)
        {
            var mergeable = this.GetMergeableLookupItems(lookupId);
            mergeable.RaiseResetEventsWithoutWeakListeners();
            actionsToCall.AddRange(mergeable.GetWeakListeners());
        }
        
        // there can easily be duplicate callbacks if multiple lookups use the same model
        foreach (var action in actionsToCall.Distinct())
        {
            // Distinct compares delegates by target and method, so a listener gathered from two
            // lookups runs only once.
            action();
        }
    }

    /// <summary>
    /// Empties each registered collection but leaves it registered, and marks no data as loaded, so
    /// a later SaveLookups writes nothing.
    /// </summary>
    internal void Clear()
    {
        foreach (var idAndItem in this.GetAllMergeableLookupItems()) {
            idAndItem.Items.Clear();
        }

        this.isAnyDataLoaded = false;
    }

    /// <summary>
    /// Pairs a lookup id with its registered collection while enumerating.
    /// </summary>
    private readonly struct IdAndItems {

        public IdAndItems(int lookupId, IMergeableLookupItems items)
        {
            this.LookupId = lookupId;
            this.Items = items;
        }
        
        public int LookupId { get; }
        public IMergeableLookupItems Items { get; }
    }
    
    internal LookupUpdateSerializer LookupUpdateSerializer => this.lookupUpdateSerializer;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void SerializeData(Stream stream)
    {
        // Materialised first because the writer is created with the number of lookups before any
        // lookup is written.
        var lookupIdAndItems = this.GetAllMergeableLookupItems().ToList();
        
        using var writer = this.LookupUpdateSerializer.GetWriter(stream, lookupIdAndItems.Count);
        
        foreach (var lookupIdAndItem in lookupIdAndItems) {
            // Writes each lookup's table version and its non-null items, passing null for the
            // argument after the table version; LoadLookups later reads this back through
            // MergeUpdates.
            this.LookupUpdateSerializer.Serialize(writer, lookupIdAndItem.LookupId,
                        lookupIdAndItem.Items.TableVersion, null,
                        lookupIdAndItem.Items.WithoutNull.ToList());
        }
    }

    /// <summary>
    /// Writes one lookup without the count header, only so that its size can be measured.
    /// </summary>
    private void SerializeDataForSizeCheckOnly(Stream stream, int lookupId)
    {
        using var writer = new ExtendedBinaryWriter(stream);
        this.LookupUpdateSerializer.Serialize(writer, lookupId, this.GetLookupItemsUntyped(lookupId).WithoutNull.ToList());
    }

    internal long GetSerializedSize(int lookupId)
    {
        using ProgressStream stream = new ProgressStream(Stream.Null, false);
        // TotalBytesWritten of the wrapper over Stream.Null gives the size without keeping the
        // bytes.
        SerializeDataForSizeCheckOnly(stream, lookupId);
        return stream.TotalBytesWritten;
    }

    internal long GetCompressedSerializedSize(int lookupId)
    {
        using ProgressStream underlyingStream = new ProgressStream(Stream.Null, false);
        // The GZipStream is disposed before the count is read, so its final block and footer are
        // flushed into the counted stream; reading the count inside the block would undercount.
        using (GZipStream gzipStream = new GZipStream(underlyingStream, CompressionMode.Compress)) {
            SerializeDataForSizeCheckOnly(gzipStream, lookupId);
        }

        return underlyingStream.TotalBytesWritten;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public IDictionary<string, string> DebuggingInformation {
        get
        {
            // Summary keys are always present; per-lookup keys, prefixed with the item type name,
            // appear only once data has loaded. Each read serializes every lookup twice to measure
            // sizes, e.g. 2560 bytes shows as 2.5KB.
            var d = new Dictionary<string, string>();
            
            // A null ToString result is recorded as the text null.
            void Add(string key, object value) => d[key] = value.ToString() ?? "null";

            Add("MaxListenerCount", this.MaxListenerCount);
            Add("TotalListenerCount", this.TotalListenerCount);
            Add("IsAnyDataLoaded", this.IsAnyDataLoaded);
            Add("CombinedTypeHash", this.lookupUpdateSerializer.CombinedTypeHash);

            if (!this.isAnyDataLoaded)
            {
                return d;
            }
            
            foreach (var idAndItem in this.GetAllMergeableLookupItems()) {
                var prefix = this.lookupIdToTypeMapping.GetTypeForLookupId(idAndItem.LookupId).Name + ".";

                Add(prefix + "LookupId", idAndItem.LookupId);
                Add(prefix + "GreatestRowVersion", idAndItem.Items.GreatestRowVersion);
                Add(prefix + "TableVersion", idAndItem.Items.TableVersion);
                Add(prefix + "TotalListenerCount", idAndItem.Items.TotalListenerCount);
                Add(prefix + "MaxListenerCount", idAndItem.Items.MaxListenerCount);
                Add(prefix + "WeakListenerCount", idAndItem.Items.WeakListenerCount);
                Add(prefix + "TypeHash", this.lookupUpdateSerializer.GetTypeHash(idAndItem.LookupId));
                Add(prefix + "Count", idAndItem.Items.WithoutNull.Count());

                double size = this.GetSerializedSize(idAndItem.LookupId) / 1024.0;
                Add(prefix + "SerializedSize", $"{size.ToString("F1", CultureInfo.InvariantCulture)}KB");
                
                double compressedSize = this.GetCompressedSerializedSize(idAndItem.LookupId) / 1024.0;
                Add(prefix + "CompressedSerializedSize", $"{compressedSize.ToString("F1", CultureInfo.InvariantCulture)}KB");
            }
            
            return d;
        }
    }
    
    public LookupIdToTypeMappingBase TypeMapping => this.lookupIdToTypeMapping;
    /// <summary>
    /// True when any registered collection flags that it needs a full update; RefreshCoreAsync then
    /// runs one more refresh, or throws if it already did.
    /// </summary>
    internal bool HasAnyNeedingFullUpdate => this.lookupsById.Any( x => x != null && x.NeedsFullUpdate );
    public bool IsAnyDataLoaded => this.isAnyDataLoaded;
    /// <summary>
    /// Exposes the lock that MergeUpdates holds, so outside code can take the same lock.
    /// </summary>
    public object MergeLock => this.mergeLock;

    internal int TotalListenerCount => this.GetAllMergeableLookupItems().Sum(x => x.Items.TotalListenerCount);
    /// <summary>
    /// DefaultIfEmpty makes the maximum 0 when no collection is registered, instead of throwing.
    /// </summary>
    internal int MaxListenerCount => this.GetAllMergeableLookupItems().Select(x => x.Items.MaxListenerCount).DefaultIfEmpty().Max();

    [EditorBrowsable(EditorBrowsableState.Never)]
    public string SchemaDebuggingInformation { get; } = "unknown";

}
