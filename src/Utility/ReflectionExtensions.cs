using System;
using System.Linq;
using System.Reflection;

namespace Elvatra.Common.Utility
{
    public static class ReflectionExtensions
    {
        /// <summary>
        /// The types of the method's parameters, in order.
        /// </summary>
        public static Type[] GetParameterTypes(this MethodBase method)
        {
            Param.RequireNotNull(method, nameof(method));

            return method.GetParameters().Select(parameter => parameter.ParameterType).ToArray();
        }
    }
}
