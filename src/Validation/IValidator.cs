/*
 * Validation contract for one type. It exposes its rules and validated property names, returns or
 * tests errors for a whole entity or a single property, and lists the property names that a change
 * to one property affects.
 */
using System.Collections.Immutable;

namespace Elvatra.Common.Validation;

public interface IValidator
{
  Type ValidatedType { get; }

  IEnumerable<IValidationRule> Rules { get; }

  IEnumerable<ValidationError> GetErrors(object entity);

  IEnumerable<ValidationError> GetErrors(object entity, string propertyName);

  bool HasErrors(object entity);

  bool HasErrors(object entity, string propertyName);

  IEnumerable<string> ValidatedPropertyNames { get; }

  bool IsPropertyValidated(string propertyName);

  IEnumerable<string> GetAffectedPropertyNames(string changingPropertyName);
}
