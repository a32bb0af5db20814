/*
 * A check bound to one named property, returning a nullable ValidationError for a given entity.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq.Expressions;
using Elvatra.Common.Utility;

namespace Elvatra.Common.Validation;

    public interface IValidationRule
    {
        string PropertyName { get; }

        string PropertyDescription { get; }

        ValidationError? Validate(object entity);
    }
