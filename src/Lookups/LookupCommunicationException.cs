namespace Elvatra.Common.Lookups;

/// <summary>
/// The transport failed to fetch lookup updates; the inner exception tells why.
/// </summary>
public class LookupCommunicationException : LookupUpdateException
{
    public LookupCommunicationException(Exception innerException)
        : base("Could not get lookup updates: " + innerException?.Message, innerException)
    {
    }
}
