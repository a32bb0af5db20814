/*
 * Subscribes to a collection's CollectionChanged event while holding the real handler only through
 * a WeakReference, so the subscription does not keep the handler alive. Attach pairs the listener
 * with a LifetimeHandle that holds the handler strongly. While that handle lives, events are
 * forwarded; disposing it unsubscribes.
 */
using System;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;

namespace Elvatra.Common.Utility;

public partial class WeakCollectionChangedListener : IWeakListener
{
  INotifyCollectionChanged? collection;
  WeakReference weakReferenceToHandler;

  private WeakCollectionChangedListener(INotifyCollectionChanged collection, NotifyCollectionChangedEventHandler handler)
  {
    this.collection = collection;
    this.weakReferenceToHandler = new WeakReference(handler);
    // The collection's event now references this listener, not the handler.
    collection.CollectionChanged += this.OnCollectionChanged;
  }

  /// <summary>
  /// The returned handle keeps the handler alive; disposing it detaches the listener.
  /// </summary>
  public static LifetimeHandle Attach(INotifyCollectionChanged collection, NotifyCollectionChangedEventHandler handler)
  {
    Param.RequireNotNull(collection, nameof(collection));
    Param.RequireNotNull(handler, nameof(handler));

    return new LifetimeHandle(handler, new WeakCollectionChangedListener(collection, handler));
  }

  public void Disconnect()
  {
    // The collection is null after the first call, so repeated Disconnect calls do nothing.
    if (this.collection != null)
    {
      this.collection.CollectionChanged -= this.OnCollectionChanged;
      this.collection = null;
    }
  }

  private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
  {
    // Once the handler has been collected, the next event unsubscribes this listener.
    if (this.weakReferenceToHandler.Target is NotifyCollectionChangedEventHandler handler)
      handler(sender, e);
    else
      this.Disconnect();
  }
}
