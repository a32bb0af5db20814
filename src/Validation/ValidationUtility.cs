using Elvatra.Common.Utility;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Validation utility class.
    /// </summary>
    public static partial class ValidationUtility
    {
        internal static Func<T, IEnumerable<ValidationError>> CreateGetErrorsFunc<T>(
            Func<T, object?> getEntityFunc,
            string validatedPropertyName)
        {
            Param.RequireNotNull(getEntityFunc, nameof(getEntityFunc));
            Param.RequireNotNullOrEmpty(validatedPropertyName, nameof(validatedPropertyName));

            // The child is looked up at each call, so errors reflect the current child object, and
            // a null child is passed to GetErrors unchanged.
            return (T parentEntity) =>
            {
                var child = getEntityFunc(parentEntity);
                return GetErrors(child, validatedPropertyName);
            };
        }

        internal static Func<T, IEnumerable<ValidationError>> CreateGetValidationErrorsFunc<T>(
            Expression<Func<T, object?>> propertyGetter)
        {
           Param.RequireNotNull(propertyGetter, nameof(propertyGetter));

            // For e => e.Child.Name, the child getter becomes e => e.Child and the validated name
            // becomes "Name".
            var memberExpr = PropertyNameHelper.ExtractMemberExpression(propertyGetter);

            // The member's owner expression is compiled as the getter; a property of the parameter
            // itself, such as e => e.Name, yields e as the entity.
            var getEntityFunc = Expression.Lambda<Func<T, object>>(memberExpr.Expression!, propertyGetter.Parameters).Compile();

            var validatedPropertyName = PropertyNameHelper.GetPropertyName(memberExpr);

            return CreateGetErrorsFunc<T>(getEntityFunc, validatedPropertyName);
        }

        private static readonly EmptyEnumerator<string> emptyStringEnumerable = new EmptyEnumerator<string>();

        private static readonly Dictionary<Type, IValidator> validatorCache = new Dictionary<Type, IValidator>();

        private static IValidator? lastUsedValidator;

        private static IValidator GetValidatorFromDictionary(Type type)
        {
            Param.RequireNotNull(type, nameof(type));

            // The cache is a plain Dictionary, so reading and adding must happen under one lock to
            // stay consistent across threads.
            lock (validatorCache)
            {
                if (!validatorCache.TryGetValue(type, out var validator))
                {
                    validator = GetValidatorUsingReflection(type);
                    validatorCache.Add(type, validator);
                }
                // Recorded under the lock, so this field always holds a fully built validator.
                lastUsedValidator = validator;
                return validator;
            }
        }
    }
}
