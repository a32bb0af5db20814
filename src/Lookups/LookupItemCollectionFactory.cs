/*
 * Creates an empty LookupItemCollection for item type T and ignores the lookup id.
 */
namespace Elvatra.Common.Lookups
{
    internal class LookupItemCollectionFactory : ILookupItemGenericFactory<ILookupItems>
    {
        public ILookupItems Create<T>(int lookupId) where T : LookupItem, new()
        {
            return new LookupItemCollection<T>();
        }
    }
}
