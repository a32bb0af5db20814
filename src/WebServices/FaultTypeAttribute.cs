/*
 * Attribute that names fault types on a service method or interface; GetKnownFaultTypes merges
 * those on a method with those on its declaring type.
 */
using System.Reflection;

namespace Elvatra.Common.WebServices
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
    public sealed class FaultTypeAttribute : Attribute
    {
        private readonly Type type;

        public Type Type => type;

        public FaultTypeAttribute(Type type)
        {
            this.type = type;
        }

        /// <summary>
        /// The fault types named on the method and on the interface that declares it.
        /// </summary>
        public static IEnumerable<Type> GetKnownFaultTypes(MethodInfo methodInfo)
        {
            // Method attributes come first, Distinct drops a type named in both places, and ToList
            // returns a fixed list.
            return methodInfo.GetCustomAttributes<FaultTypeAttribute>()
                .Concat(methodInfo.DeclaringType.GetCustomAttributes<FaultTypeAttribute>())
                .Select(attribute => attribute.Type)
                .Distinct()
                .ToList();
        }
    }
}
