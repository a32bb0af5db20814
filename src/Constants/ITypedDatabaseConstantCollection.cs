using System.Collections.Generic;

namespace Elvatra.Common.Constants;

/// <summary>
/// A fixed collection of the constants of one type. Covariant, so a collection of a derived
/// constant type is also a collection of DatabaseConstant.
/// </summary>
/// <typeparam name="T">Type of constant in the collection.</typeparam>
public interface ITypedDatabaseConstantCollection<out T> : IReadOnlyList<T>
	where T : DatabaseConstant
{
}
