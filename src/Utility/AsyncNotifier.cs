using Elvatra.Common.WebServices;

namespace Elvatra.Common.Utility;

using System.Threading.Tasks;

/// <summary>
/// Wraps a TaskCompletionSource so waiters can await a signal.
/// </summary>
public sealed class AsyncNotifier
{
  TaskCompletionSource tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

  /// <summary>
  /// Completes at the next <see cref="Notify"/>.
  /// </summary>
  public Task WaitAsync() => Volatile.Read(ref tcs).Task;

  /// <summary>
  /// Releases everyone waiting now; later waiters wait for the next notice.
  /// </summary>
  public void Notify()
  {
    TaskCompletionSource previous = Interlocked.Exchange(ref tcs, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
    previous.TrySetResult();
  }
}
