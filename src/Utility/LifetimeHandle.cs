using System;

namespace Elvatra.Common.Utility;

public partial class LifetimeHandle : IDisposable
{
  /// <summary>
  /// Strong reference held only so the target lives as long as this handle.
  /// </summary>
  object? referenceToKeepAlive;
  IWeakListener? weakListener;
}
