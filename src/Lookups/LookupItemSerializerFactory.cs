/*
 * Base for factories that produce a LookupItemSerializer for a given item type, carrying the
 * serialization version chosen at construction.
 */
namespace Elvatra.Common.Lookups
{
    public abstract class LookupItemSerializerFactory : ILookupItemGenericFactory<ILookupItemSerializer>
    {
        public static int LatestSerializationVersion { get; } = 2;

        private readonly int serializationVersion;

        protected LookupItemSerializerFactory(int serializationVersion)
        {
            this.serializationVersion = serializationVersion;
        }

        public int SerializationVersion => serializationVersion;

        public abstract LookupItemSerializer<T> Create<T>(int lookupId) where T : LookupItem, new();

        /// <summary>
        /// Forwards to the typed Create, so callers using the generic factory interface get the
        /// same serializer.
        /// </summary>
        ILookupItemSerializer ILookupItemGenericFactory<ILookupItemSerializer>.Create<T>(int lookupId)
        {
            return this.Create<T>(lookupId);
        }
    }
}
