using Elvatra.Common.Utility;

namespace Elvatra.Common.WebServices
{
    /// <summary>
    /// Marks an extra type the result serializer must accept for a method's return value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
    public sealed class ServiceKnownTypeAttribute : Attribute
    {
        private readonly Type type;

        public Type Type => type;
    }
}
