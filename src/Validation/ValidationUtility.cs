/*
 * Static helpers that look up the shared Validator<T> for a runtime type and collect errors with
 * it, read property metadata from lambdas, and build functions that fetch a child entity's errors
 * for one property. Validators come from Validator<>.Instance by reflection. They are stored in a
 * dictionary guarded by a lock, and the most recent one is also kept in a field that is checked
 * before taking the lock. A null entity yields the shared empty list, not an exception.
 */
using Elvatra.Common.Utility;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Validation utility class.
    /// </summary>
    public static partial class ValidationUtility
    {
        /// <summary>
        /// Returns a closure that, on each call, fetches the child from the parent and asks the
        /// child's validator for errors on the named property only. A null child yields no errors.
        /// </summary>
        internal static Func<T, IEnumerable<ValidationError>> CreateGetErrorsFunc<T>(
            Func<T, object?> getEntityFunc,
            string validatedPropertyName)
        {
            Param.RequireNotNull(getEntityFunc, nameof(getEntityFunc));
            // An empty name is refused because Validator<T>.GetErrors treats an empty name as a
            // request to run every rule.
            Param.RequireNotNullOrEmpty(validatedPropertyName, nameof(validatedPropertyName));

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

            var memberExpr = PropertyNameHelper.ExtractMemberExpression(propertyGetter);

            // For a getter such as x => x.Child.Name, the inner expression x.Child becomes the
            // entity getter and Name becomes the validated property, reusing the lambda's own
            // parameter.
            var getEntityFunc = Expression.Lambda<Func<T, object>>(memberExpr.Expression!, propertyGetter.Parameters).Compile();

            var validatedPropertyName = PropertyNameHelper.GetPropertyName(memberExpr);

            return CreateGetErrorsFunc<T>(getEntityFunc, validatedPropertyName);
        }

        /// <summary>
        /// The errors of the entity's runtime type's validator; none for a null entity.
        /// </summary>
        public static IEnumerable<ValidationError> GetErrors(object entity)
        {
            if (entity == null)
            {
                return ValidationErrorListBuilder.Empty;
            }

            // The runtime type picks the validator, so an instance of a subclass is checked by
            // Validator<Subclass>, not by the validator for its declared type.
            return GetValidatorForType(entity.GetType()).GetErrors(entity);
        }

        public static IEnumerable<ValidationError> GetErrors(object? entity, string propertyName)
        {
            if (entity == null)
            {
                return ValidationErrorListBuilder.Empty;
            }

            return GetValidatorForType(entity.GetType()).GetErrors(entity, propertyName);
        }

        public static IValidator GetValidatorForType(Type type)
        {
            Param.RequireNotNull(type, nameof(type));

            // The same type is often validated many times in a row, so the last validator is
            // tried before the locked dictionary.
            var validator = lastUsedValidator;
            // The field is read once into a local, so the type check and the return use the same
            // instance even if another thread replaces it meanwhile.
            if (validator != null && validator.ValidatedType == type)
            {
                return validator;
            }

            return GetValidatorFromDictionary(type);
        }

        /// <summary>
        /// The text a message shows for the property: its [Description], else its [DisplayName],
        /// else its name.
        /// </summary>
        public static string GetPropertyDescription(PropertyInfo property)
        {
            Param.RequireNotNull(property, nameof(property));

            // A property with both [Description("Full name")] and [DisplayName] shows "Full name",
            // and a property with neither attribute shows its own name.
            return property.GetCustomAttribute<DescriptionAttribute>()?.Description
                ?? property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName
                ?? property.Name;
        }

        /// <summary>
        /// The property that the lambda reads, through any conversions around it.
        /// </summary>
        public static PropertyInfo GetPropertyInfo(LambdaExpression propertyGetter)
        {
            Param.RequireNotNull(propertyGetter, nameof(propertyGetter));

            Expression body = propertyGetter.Body;
            // Strips casts, such as the boxing conversion in x => (object)x.Count, which wraps an
            // int property when it is returned as object.
            while (body is UnaryExpression unary && (unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked || unary.NodeType == ExpressionType.TypeAs))
            {
                body = unary.Operand;
            }

            // Only a property member is accepted; a field access or a method call falls through to
            // the exception.
            if (body is MemberExpression memberExpression && memberExpression.Member is PropertyInfo property)
            {
                return property;
            }

            throw new ArgumentException("The expression does not contain a property getter: " + propertyGetter, nameof(propertyGetter));
        }

        /// <summary>
        /// Throws unless the property's value can be read as the given type.
        /// </summary>
        public static void CheckPropertyIsOfType(PropertyInfo property, Type type)
        {
            Param.RequireNotNull(property, nameof(property));
            Param.RequireNotNull(type, nameof(type));

            // Example: a string property read as object passes, an int property read as int?
            // passes, and an int property read as string throws.
            if (!type.IsAssignableFrom(property.PropertyType) && Nullable.GetUnderlyingType(type) != property.PropertyType)
            {
                throw new ArgumentException($"Property {property.Name} is of type {property.PropertyType}, which cannot be read as {type}.", nameof(property));
            }
        }

        private static IValidator GetValidatorUsingReflection(Type type)
        {
            try
            {
                // Reading the static Instance property creates Validator<type> and builds its
                // rules from the property attributes. An exception thrown inside the getter
                // arrives wrapped in TargetInvocationException, so the inner exception is
                // rethrown.
                return (IValidator)typeof(Validator<>).MakeGenericType(type).GetProperty("Instance")!.GetValue(null)!;
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw ex.InnerException;
            }
        }

        private static readonly EmptyEnumerator<string> emptyStringEnumerable = new EmptyEnumerator<string>();

        private static readonly Dictionary<Type, IValidator> validatorCache = new Dictionary<Type, IValidator>();

        /// <summary>
        /// The last validator handed out. GetValidatorForType reads it without the lock as a fast
        /// path, and it is written only inside the lock.
        /// </summary>
        private static IValidator? lastUsedValidator;

        private static IValidator GetValidatorFromDictionary(Type type)
        {
            Param.RequireNotNull(type, nameof(type));

            // One lock covers both the lookup and the insertion, so threads that race on a new
            // type still add only one entry.
            lock (validatorCache)
            {
                if (!validatorCache.TryGetValue(type, out var validator))
                {
                    validator = GetValidatorUsingReflection(type);
                    validatorCache.Add(type, validator);
                }
                // The field is also updated on a cache hit, so the fast path tracks whichever type
                // was requested last.
                lastUsedValidator = validator;
                return validator;
            }
        }
    }
}
