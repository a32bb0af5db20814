using Elvatra.Common.Utility;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Validator class, used to validate objects.
    /// </summary>
    /// <typeparam name="T">The type of the object that can be validated with this validator.</typeparam>
    public class Validator<T> : IValidator
    {
        /// <summary>
        /// Maps from property names to lists of the property names that may become valid/invalid
        /// when the property is changed.
        /// </summary>
        private readonly ILookup<string, string> affectedNameByChangingName;

        /// <summary>
        /// One validator per T, built on first use from T's attributes; rules added later by code
        /// apply to every caller of Instance.
        /// </summary>
        private static readonly Validator<T> instance = new Validator<T>();

        public static Validator<T> Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Gets the validated type.
        /// </summary>
        /// <value>The validated type.</value>
        public Type ValidatedType
        {
            get { return typeof(T); }
        }

        /// <summary>
        /// Neither list is locked, so rules are expected to be added before validation begins
        /// across threads.
        /// </summary>
        private readonly List<ValidationRule<T>> rules = new List<ValidationRule<T>>();
        private readonly HashSet<string> validatedPropertyNames = new HashSet<string>();
        private Validator()
        {
            // For each property set up rules
            var propertyList = typeof(T).GetProperties();

            // Loop through properties on the entity type
            var affectsValidationOf = new List<(string affectedName, string changingName)>();
            foreach (PropertyInfo property in propertyList)
            {
                // Load standard validation attributes
                foreach (PropertyValidationAttribute attribute in property.GetCustomAttributes<PropertyValidationAttribute>())
                {
                    // Attribute rules skip the duplicate check because each one is a fresh
                    // instance.
                    AddRuleNoDuplicateCheck(CreateValidationRule(property, attribute));
                }

                foreach (AffectsValidationOfAttribute attribute in property.GetCustomAttributes<AffectsValidationOfAttribute>())
                {
                    // Both attribute directions are stored as affected/changing pairs, so the two
                    // spellings of one dependency merge.
                    affectsValidationOf.Add((attribute.AffectedPropertyName, property.Name));
                }

                foreach (ValidationAffectedByAttribute attribute in property.GetCustomAttributes<ValidationAffectedByAttribute>())
                {
                    affectsValidationOf.Add((property.Name, attribute.AffectedByPropertyName));
                }
            }
            // Distinct removes a pair declared from both sides; the lookup returns an empty
            // sequence for unknown names.
            this.affectedNameByChangingName = affectsValidationOf.Distinct().ToLookup(i => i.changingName, i => i.affectedName);
        }

        private static ValidationRule<T> CreateValidationRule(PropertyInfo property, PropertyValidationAttribute attribute)
        {
            Param.RequireNotNull(property, nameof(property));
            Param.RequireNotNull(attribute, nameof(attribute));

            try
            {
                return attribute.CreateValidationRule<T>(property);
            }
            catch (Exception e)
            {
                // Wrapped with the type and property names, because attribute errors otherwise
                // surface during type initialization without context.
                throw new InvalidOperationException($"Exception creating validation rule for {typeof(T).FullName}.{property.Name}: {e.Message}", e);
            }
        }

        /// <summary>
        /// Adds a rule to the rule set.
        /// </summary>
        /// <param name="rule">The rule that should be added.</param>
        public Validator<T> AddRule(ValidationRule<T> rule)
        {
            Param.RequireNotNull(rule, nameof(rule));
            // Contains uses the rule's Equals, which is reference equality unless a rule overrides
            // it.
            if (rules.Contains(rule))
            {
                throw new InvalidOperationException("Duplicate validation rule: " + rule);
            }
            AddRuleNoDuplicateCheck(rule);
            return this;
        }

        private void AddRuleNoDuplicateCheck(ValidationRule<T> rule)
        {
            rules.Add(rule);
            // Object-level rules with no property are recorded under the empty string.
            validatedPropertyNames.Add(rule.PropertyName ?? string.Empty);
        }

        public IEnumerable<string> ValidatedPropertyNames
        {
            get
            {
                return validatedPropertyNames;
            }
        }

        public bool IsPropertyValidated(string? propertyName)
        {
            // A null name is checked against object-level rules, matching how they were recorded.
            return validatedPropertyNames.Contains(propertyName ?? string.Empty);
        }

        /// <summary>
        /// Validates the specified object.
        /// </summary>
        /// <param name="entity">The object to validate.</param>
        /// <returns>Collection of ValidationErrors for invalid
        /// rule values.</returns>
        public IEnumerable<ValidationError> GetErrors(T entity)
        {
            // GetErrors(T) does not null-check the entity itself; each rule checks it.
            var errors = new ValidationErrorListBuilder();
            // Every rule runs; one failing rule does not stop the others, and the order of errors
            // follows the order rules were added.
            for (int i = 0; i < rules.Count; i++)
            {
                errors.AddIfNotNull(rules[i].Validate(entity));
            }
            return errors.Result;
        }

        /// <summary>
        /// Returns a collection of all rule violations for the named property.
        /// </summary>
        public IEnumerable<ValidationError> GetErrors(T entity, string? propertyName)
        {
            Param.RequireNotNull(entity, nameof(entity));

            // A null or empty name means all rules are run, not only the object-level ones.
            if (string.IsNullOrEmpty(propertyName))
            {
                return GetErrors(entity);
            }

            var errors = new ValidationErrorListBuilder();
            for (int i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];
                // An exact ordinal match; rules with no property never match a non-empty name.
                if (rule.PropertyName != propertyName)
                {
                    continue;
                }
                errors.AddIfNotNull(rule.Validate(entity));
            }
            return errors.Result;
        }

        /// <summary>
        /// Gets whether this object will have any validation errors.
        /// </summary>
        /// <returns>
        /// True if there are any errors; False otherwise.
        /// </returns>
        public bool HasErrors(T entity)
        {
            Param.RequireNotNull(entity, nameof(entity));

            for (int i = 0; i < rules.Count; i++)
            {
                // Stops at the first failure, so later rules do not run.
                if (rules[i].Validate(entity) != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets whether this object will have any validation errors, limited to the named property.
        /// </summary>
        /// <returns>
        /// True if there are any errors for the property; False otherwise.
        /// </returns>
        public bool HasErrors(T entity, string? propertyName)
        {
            // Same meaning as in GetErrors: an empty name checks every rule.
            if (string.IsNullOrEmpty(propertyName))
            {
                return HasErrors(entity);
            }

            Param.RequireNotNull(entity, nameof(entity));

            for (int i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];
                if (rule.PropertyName != propertyName)
                {
                    continue;
                }
                if (rule.Validate(entity) != null)
                {
                    return true;
                }
            }
            return false;
        }

        public Validator<T> AddDelegateValidationRule(Func<T, ValidationError?> getError)
        {
            return AddRule(new DelegateValidationRule<T>(getError));
        }

        public Validator<T> AddDelegateValidationRule(Expression<Func<T, object?>> propertyGetter, Func<T, ValidationError?> getError)
        {
            return AddRule(new DelegateValidationRule<T>(propertyGetter, getError));
        }

        /// <summary>
        /// Add a rule that reports the given message for a property when a condition is met.
        /// When the condition is false, this rule passes regardless of the property value.
        /// </summary>
        public Validator<T> AddErrorIfRule(Expression<Func<T, object?>> propertyGetter, Func<T, bool> condition, string message)
        {
            // The message is reported under the given property only while the condition holds.
            return AddConditionalRule(condition, new AlwaysFailsRule<T>(propertyGetter, message));
        }

        public Validator<T> AddConditionalRule(Func<T, bool> condition, ValidationRule<T> rule)
        {
            return AddRule(new ConditionalRule<T>(condition, rule));
        }

        public Validator<T> PropagateValidationErrors(
            Expression<Func<T, object?>> targetPropertyGetter,
            Func<T, IEnumerable<ValidationError>> getErrors)
        {
            return AddRule(
                new PropagateValidationErrorsRule<T>(
                    ValidationUtility.GetPropertyInfo(targetPropertyGetter),
                    getErrors));
        }

        public Validator<T> PropagateValidationErrors(
            Expression<Func<T, object?>> targetPropertyGetter,
            Expression<Func<T, object?>> sourcePropertyGetter)
        {
            // The source expression names a property of a nested object, for example e =>
            // e.Child.Name, whose errors are raised under the target property.
            var getErrors = ValidationUtility.CreateGetValidationErrorsFunc<T>(sourcePropertyGetter);
            return PropagateValidationErrors(targetPropertyGetter, getErrors);
        }

        public Validator<T> PropagateValidationErrors<TOther>(
            Expression<Func<T, object?>> targetPropertyGetter,
            Func<T, TOther> getOtherEntity,
            Expression<Func<TOther, object?>> sourcePropertyGetter)
        {
            // Errors of the other entity are filtered to the source property's name only.
            var getErrors = ValidationUtility.CreateGetErrorsFunc<T>(
                e => getOtherEntity(e),
                ValidationUtility.GetPropertyInfo(sourcePropertyGetter).Name);
            return PropagateValidationErrors(targetPropertyGetter, getErrors);
        }

        /// <summary>
        /// Gets the rules for this validator.
        /// </summary>
        /// <value>The rules.</value>
        public IEnumerable<IValidationRule> Rules
        {
            get { return rules; }
        }

        /// <summary>
        /// Validates the specified object.
        /// </summary>
        /// <param name="entity">The object to validate.</param>
        /// <returns>Collection of ValidationErrors for invalid
        /// rule values.</returns>
        IEnumerable<ValidationError> IValidator.GetErrors(object entity)
        {
            return GetErrors((T)entity);
        }

        /// <summary>
        /// Returns a collection of all rule violations for the named property.
        /// </summary>
        IEnumerable<ValidationError> IValidator.GetErrors(object entity, string? propertyName)
        {
            return GetErrors((T)entity, propertyName);
        }

        /// <summary>
        /// Gets whether this object will have any validation errors.
        /// </summary>
        /// <returns>
        /// True if there are any errors; False otherwise.
        /// </returns>
        bool IValidator.HasErrors(object entity)
        {
            return HasErrors((T)entity);
        }

        /// <summary>
        /// Gets whether this object will have any validation errors, limited to the named property.
        /// </summary>
        /// <returns>
        /// True if there are any errors for the property; False otherwise.
        /// </returns>
        bool IValidator.HasErrors(object entity, string? propertyName)
        {
            return HasErrors((T)entity, propertyName);
        }

        public IEnumerable<string> GetAffectedPropertyNames(string changingPropertyName)
        {
            // Only direct dependencies are returned; chains are not followed, and an unknown name
            // gives an empty sequence.
            return affectedNameByChangingName[changingPropertyName];
        }
    }
}
