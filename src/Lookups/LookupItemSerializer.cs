/*
 * Base for per-type lookup serializers. Serialize writes a type hash, an item count and then each
 * item through the subclass's SerializeItem, and Deserialize reads the same layout back in the
 * same order, checking the hash before any item is read. Subclasses supply the hash, the per-item
 * format and the schema details.
 */
using System.Collections.Generic;
using System.Reflection;
using Elvatra.Common.Utility;

namespace Elvatra.Common.Lookups
{
    public abstract partial class LookupItemSerializer<T> : ILookupItemSerializer where T : LookupItem, new()
    {
        private readonly int serializationVersion;

        protected LookupItemSerializer(int serializationVersion)
        {
            this.serializationVersion = serializationVersion;
        }

        public System.Type LookupItemType { get { return typeof(T); } } // IMPORTANT: don't use typeof(this) as some things need to change with <T> such as the index

        public int SerializationVersion { get { return this.serializationVersion; } }

        public abstract long TypeHash { get; }

        public abstract IList<PropertyInfo> SerializedProperties { get; }

        public LookupItem[] Deserialize(ExtendedBinaryReader reader)
        {
            Param.RequireNotNull(reader, "reader");

            var hash = reader.ReadInt64();
            // The stored hash is checked against this type's TypeHash through
            // LookupHashMismatchException before the count is read.
            LookupHashMismatchException.ThrowIfUnknownHash(this.TypeHash, hash);

            int itemCount = reader.ReadInt32();
            // The array is typed T[] and returned as LookupItem[], so its elements can later be
            // cast back to T.
            var lookupItems = new T[itemCount];

            for (var i = 0; i < lookupItems.Length; ++i)
                lookupItems[i] = this.DeserializeItem(reader);

            return lookupItems;
        }

        protected abstract T DeserializeItem(ExtendedBinaryReader reader);

        protected abstract void SerializeItem(ExtendedBinaryWriter writer, T item);

        public void Serialize(ExtendedBinaryWriter writer, IList<LookupItem> items)
        {
            Param.RequireNotNull(writer, "writer");
            Param.RequireNotNull(items, "items");

            writer.Write(this.TypeHash);
            writer.Write(items.Count);
            // The foreach casts each item to T, throwing InvalidCastException if the list holds
            // another item type.
            foreach (T item in items)
                this.SerializeItem(writer, item);
        }

        public abstract string SchemaDebuggingInformation { get; }
    }
}
