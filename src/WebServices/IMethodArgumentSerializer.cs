/*
 * Converts method argument arrays to and from bytes, guided by parameter types.
 */
namespace Elvatra.Common.WebServices;

    public interface IMethodArgumentSerializer
    {
        object?[] Deserialize(Type[] parameterTypes, byte[] data);

        byte[] Serialize(Type[] parameterTypes, object?[] args);
    }
