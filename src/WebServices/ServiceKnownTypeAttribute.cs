/*
 * Attribute that names extra types the serializer should know for a service method or interface;
 * GetKnownTypes merges a method's list with that of its declaring type.
 */
using System.Reflection;
using Elvatra.Common.Utility;

namespace Elvatra.Common.WebServices
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
    public sealed class ServiceKnownTypeAttribute : Attribute
    {
        private readonly Type type;

        public Type Type => type;

        public ServiceKnownTypeAttribute(Type type)
        {
            this.type = type;
        }

        /// <summary>
        /// The known types named on the method and on the interface that declares it.
        /// </summary>
        public static IEnumerable<Type> GetKnownTypes(MethodInfo methodInfo)
        {
            // Duplicates across method and type are removed by Distinct, keeping method entries
            // first; ToList materializes the result once.
            return methodInfo.GetCustomAttributes<ServiceKnownTypeAttribute>()
                .Concat(methodInfo.DeclaringType.GetCustomAttributes<ServiceKnownTypeAttribute>())
                .Select(attribute => attribute.Type)
                .Distinct()
                .ToList();
        }
    }
}
