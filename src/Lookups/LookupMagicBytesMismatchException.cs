namespace Elvatra.Common.Lookups;

/// <summary>
/// The data does not start with the magic bytes of the expected format.
/// </summary>
public class LookupMagicBytesMismatchException : LookupUpdateException
{
    public LookupMagicBytesMismatchException()
        : base("The lookup data does not start with the expected magic bytes.")
    {
    }
}
