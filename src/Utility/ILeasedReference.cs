namespace Elvatra.Common.Utility;

/// <summary>
/// Disposing ends the lease on Reference.
/// </summary>
public interface ILeasedReference<T> : IDisposable where T : class
{
  /// <summary>
  /// The reference itself.
  /// </summary>
  T Reference { get; }
}
