namespace Elvatra.Common.Lookups;

internal static class LookupDelegateExtensions
{
    /// <summary>
    /// How many handlers an event field holds; 0 when it is null.
    /// </summary>
    public static int GetListenerCount(this Delegate? handler)
    {
        return handler?.GetInvocationList().Length ?? 0;
    }
}
