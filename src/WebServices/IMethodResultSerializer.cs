/*
 * Serializes a method result to bytes and reads one back from a response stream, using declared
 * and known types.
 */
namespace Elvatra.Common.WebServices;

    public interface IMethodResultSerializer
    {
        object? Deserialize(Type type, IEnumerable<Type> knownTypes, Stream responseStream);

        byte[] Serialize(Type type, IEnumerable<Type> knownTypes, object? result);
    }
