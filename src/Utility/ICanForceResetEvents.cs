/*
 * Contract for objects that can be told to raise their reset events.
 */
namespace Elvatra.Common.Utility;

public interface ICanForceResetEvents
{
  void RaiseResetEvents();
}
