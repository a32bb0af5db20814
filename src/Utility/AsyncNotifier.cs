using Elvatra.Common.WebServices;

namespace Elvatra.Common.Utility;

using System.Threading.Tasks;

/// <summary>
/// Wraps a TaskCompletionSource so waiters can await a signal.
/// </summary>
public sealed class AsyncNotifier
{
  TaskCompletionSource tcs;
}
