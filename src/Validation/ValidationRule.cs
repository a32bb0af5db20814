using Elvatra.Common.Utility;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Abstract class for validation rules. This is the unit of work for validation.
    /// </summary>
    /// <typeparam name="T">The type of the object that can be validated with this rule.</typeparam>
    public abstract class ValidationRule<T> : IValidationRule
    {
        /// <summary>
        /// Validates the specified entity.
        /// </summary>
        /// <param name="entity">The object to validate.</param>
        /// <returns>A ValidationError for the failing property, or null if there
        /// is no failure.</returns>
        public abstract ValidationError? Validate(T entity);
        /// <summary>
        /// Both stay null when the rule is built without a property, so the error applies to the
        /// whole object.
        /// </summary>
        private readonly string? propertyName;
        private readonly string? propertyDescription;

        /// <summary>
        /// Initializes a new instance of the <see cref="ValidationRule{T}"/> class.
        /// </summary>
        /// <param name="propertyName">Name of the property that this rule validates. This
        /// will be used to fill in the ValidationError.PropertyName property.</param>
        /// <param name="propertyDescription">A human-readable description of the property being validated. This description
        /// will be used in some ValidationError messages.</param>
        protected ValidationRule(string? propertyName, string? propertyDescription)
        {
            this.propertyName = propertyName;
            this.propertyDescription = propertyDescription;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ValidationRule{T}"/> class.
        /// </summary>
        /// <param name="property">
        /// PropertyInfo of the property that this rule validates. The name and description of the rule
        /// will be derived from the PropertyInfo.
        /// </param>
        protected ValidationRule(PropertyInfo? property)
        {
            // A null property leaves name and description null, giving object-level rules.
            if (property != null)
            {
                propertyName = property.Name;
                propertyDescription = ValidationUtility.GetPropertyDescription(property);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ValidationRule{T}" /> class.
        /// </summary>
        /// <param name="propertyGetter">A lambda used to get the property being validated. This may
        /// be a MemberExpression with a property and optional casts, or a UnaryExpression that
        /// casts a MemberExpression of a property. The name, description, and value of the property
        /// are determined from the getter.</param>
        /// <exception cref="ArgumentNullException">If the expression is null.</exception>
        /// <exception cref="ArgumentException">If the expression does not contain a property getter.</exception>
        protected ValidationRule(LambdaExpression propertyGetter)
            : this(ValidationUtility.GetPropertyInfo(propertyGetter))
        {
        }

        protected Func<T, TProp> CreateGetter<TProp>(PropertyInfo property)
        {
            Param.RequireNotNull(property, nameof(property));

            // Fails early when the property type cannot be read as TProp, rather than at
            // validation time.
            ValidationUtility.CheckPropertyIsOfType(property, typeof(TProp));

            // The direct delegate works only when the property type is exactly TProp, or a
            // reference type assignable to it, for example a string property read as object.
            if (Delegate.CreateDelegate(typeof(Func<,>).MakeGenericType(typeof(T), property.PropertyType), property.GetGetMethod()!) is Func<T, TProp> strongTypeDelegate)
            {
                return strongTypeDelegate;
            }

            // Fallback for value-type properties read as object: the compiled lambda boxes the
            // value, because a getter returning int cannot bind to Func<T, object>.
            var entityParam = Expression.Parameter(typeof(T));
            var propertyBody = Expression.Convert(Expression.Property(entityParam, property), typeof(TProp));
            var lambda = Expression.Lambda<Func<T, TProp>>(propertyBody, entityParam);
            return lambda.Compile();
        }
        /// <summary>
        /// Gets the name of the property that this rule validates. This
        /// will be used to fill in the ValidationError.PropertyName property.
        /// </summary>
        public string? PropertyName
        {
            get { return propertyName; }
        }

        /// <summary>
        /// Gets a human readable description of the property being validated. This description will be used
        /// in some ValidationError messages.
        /// </summary>
        public string? PropertyDescription
        {
            get { return propertyDescription; }
        }

        /// <summary>
        /// Gets a format provider for ValidationError message formatting.
        /// </summary>
        /// <value>The format provider.</value>
        protected virtual IFormatProvider FormatProvider
        {
            get { return CultureInfo.CurrentCulture; }
        }

        /// <summary>
        /// Validates the object.
        /// </summary>
        /// <param name="entity">The object to validate.</param>
        /// <returns>A ValidationError for the failing property, or null if there
        /// is no failure.</returns>
        ValidationError? IValidationRule.Validate(object entity)
        {
            // Throws InvalidCastException when the entity is not a T.
            return Validate((T)entity);
        }

        /// <summary>
        /// Creates a validation error for the specified entity and message.
        /// </summary>
        /// <param name="entity">The entity that is the source of the error.</param>
        /// <param name="message">The validation message.</param>
        /// <returns>The ValidationError object.</returns>
        protected ValidationError? CreateValidationError(T entity, string? message)
        {
            // The entity is forced non-null here, and a null one is stored as is; rules built from
            // a PropertyInfo reject null before reaching this point.
            return new ValidationError(entity!, PropertyName, message);
        }

        /// <summary>
        /// Creates a composite validation error for the specified entity and list of child errors.
        /// </summary>
        /// <param name="entity">The entity that is the source of the error.</param>
        /// <param name="errors">Validation errors that are propagating from child entities.</param>
        /// <returns>The ValidationError object.</returns>
        protected CompositeValidationError CreateCompositeValidationError(T entity, IEnumerable<ValidationError> errors)
        {
            return new CompositeValidationError(entity!, PropertyName, errors);
        }

        /// <summary>
        /// Creates a composite validation error for the specified entity and list of child errors.
        /// </summary>
        /// <param name="entity">The entity that is the source of the error.</param>
        /// <param name="errors">Validation errors that are propagating from child entities.</param>
        /// <returns>The ValidationError object.</returns>
        internal CompositeValidationError CreateCompositeValidationError(T entity, ReadOnlyCollection<ValidationError> errors)
        {
            return new CompositeValidationError(entity!, PropertyName, errors);
        }

        /// <summary>
        /// Creates a validation error for the specified entity and
        /// message format and placeholder values.
        /// </summary>
        /// <param name="entity">The entity that is the source of the error.</param>
        /// <param name="messageFormat">The message format string.</param>
        /// <param name="messageArgs">Message arguments.</param>
        /// <returns>The ValidationError object.</returns>
        protected ValidationError? CreateValidationError(T entity, string? messageFormat, params object?[] messageArgs)
        {
            // Format arguments use FormatProvider, the current culture unless overridden, so
            // numbers and dates in messages follow the user's locale.
            return CreateValidationError(entity, string.Format(FormatProvider, messageFormat, messageArgs));
        }
    }
}
