/*
 * Exception raised when stored lookup data carries a schema hash other than the one the current
 * serializer computes; the message shows the received hash in hex, so 255 gives "0xFF".
 */
namespace Elvatra.Common.Lookups;

public class LookupHashMismatchException
        : LookupUpdateException
{
    private readonly long? unknownHash;

    public LookupHashMismatchException(long? unknownHash)
        : base("The lookup data was written for a different schema" + (unknownHash.HasValue ? " (hash 0x" + unknownHash.Value.ToString("X") + ")." : "."))
    {
        this.unknownHash = unknownHash;
    }

    public long? UnknownHash => unknownHash;

    internal static void ThrowIfUnknownHash(long expectedHash, long hash)
    {
        if (hash != expectedHash)
            throw new LookupHashMismatchException(hash);
    }
}
