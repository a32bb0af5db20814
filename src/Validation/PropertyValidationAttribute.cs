/*
 * Base attribute for properties; each subclass turns itself into a ValidationRule<T> for the
 * decorated PropertyInfo.
 */
using Elvatra.Common.Utility;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

    [AttributeUsage(AttributeTargets.Property)]
    public abstract class PropertyValidationAttribute : Attribute
    {

        public abstract ValidationRule<T> CreateValidationRule<T>(PropertyInfo property);
    }
