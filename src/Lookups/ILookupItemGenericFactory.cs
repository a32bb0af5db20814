/*
 * Callback whose generic Create<T> receives a lookup item type and a lookup id.
 */
namespace Elvatra.Common.Lookups;

internal interface ILookupItemGenericFactory<TRet>
{
  TRet Create<T>(int lookupId) where T : LookupItem, new();
}
