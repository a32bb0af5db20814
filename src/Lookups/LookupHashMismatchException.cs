namespace Elvatra.Common.Lookups;

public class LookupHashMismatchException
        : LookupUpdateException
{
    /// <summary>
    /// Null when no particular hash is reported.
    /// </summary>
    private readonly long? unknownHash;

    public long? UnknownHash => unknownHash;
}
