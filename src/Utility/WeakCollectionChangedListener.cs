using System;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;

namespace Elvatra.Common.Utility;

public partial class WeakCollectionChangedListener : IWeakListener
{
  INotifyCollectionChanged? collection;
  /// <summary>
  /// Weak reference so the collection does not keep the handler's owner alive.
  /// </summary>
  WeakReference weakReferenceToHandler;
}
