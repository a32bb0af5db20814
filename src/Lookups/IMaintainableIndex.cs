/*
 * Internal index that can be rebuilt from a new item list and that raises reset events and reports
 * listener counts.
 */
namespace Elvatra.Common.Lookups;

internal interface IMaintainableIndex<TValue>
{
  void Recreate(List<TValue> newItems);

  void RaiseResetEvents();

  int TotalListenerCount { get; }
  int MaxListenerCount { get; }
}
