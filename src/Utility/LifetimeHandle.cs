/*
 * Handle that keeps an object reachable and, when disposed, releases it and disconnects an
 * optional weak listener.
 */
using System;

namespace Elvatra.Common.Utility;

public partial class LifetimeHandle : IDisposable
{
  /// <summary>
  /// Held only so the object stays reachable; WeakCollectionChangedListener.Attach stores the
  /// handler here.
  /// </summary>
  object? referenceToKeepAlive;
  IWeakListener? weakListener;

  public LifetimeHandle(object? referenceToKeepAlive, IWeakListener? weakListener)
  {
    this.referenceToKeepAlive = referenceToKeepAlive;
    this.weakListener = weakListener;
  }

  /// <summary>
  /// Disconnects the listener once, then lets both references go.
  /// </summary>
  public void Dispose()
  {
    var listener = this.weakListener;
    this.weakListener = null;
    this.referenceToKeepAlive = null;
    listener?.Disconnect();
  }
}
