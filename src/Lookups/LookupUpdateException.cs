namespace Elvatra.Common.Lookups;

/// <summary>
/// Base of the errors that stop a lookup update from being fetched or merged.
/// </summary>
public class LookupUpdateException : Exception
{
    public LookupUpdateException(string message)
        : base(message)
    {
    }

    public LookupUpdateException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
