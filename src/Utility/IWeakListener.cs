namespace Elvatra.Common.Utility;

/// <summary>
/// Listener that holds its target weakly and can be detached explicitly.
/// </summary>
public interface IWeakListener
{
    /// <summary>
    /// Detach the listener from the event source
    ///  </summary>
    void Disconnect();
}
