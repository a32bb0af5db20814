using Elvatra.Common.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace Elvatra.Common.Constants;
/// <summary>
/// Base class for a collection of static constants that have descriptions.
/// </summary>
/// <remarks>
/// <para>
/// This implements a common pattern for including descriptions of domain values
/// in all lookup tables and anywhere those values are needed.  You create
/// a derived class...
/// </para>
/// </remarks>
public abstract class DatabaseConstantDescriptionsBase
{
	/// <summary>
	/// Keys use the exact runtime type, the value and the culture, so one value can have a
	/// description per culture.
	/// </summary>
	readonly Dictionary<(Type Type, string Value, CultureInfo Culture), IValueAndDescription<DatabaseConstant>> descriptions = [];
	/// <summary>
	/// Caches one description list per typed collection and culture, so repeated calls return the
	/// same instance.
	/// </summary>
	readonly Dictionary<(ITypedDatabaseConstantCollection<DatabaseConstant>, CultureInfo), IEnumerable> descriptionsLists = [];

	[EditorBrowsable(EditorBrowsableState.Never)]
	protected void AddDescription<T>(T constant, string description)
		where T : DatabaseConstant
	{
		// The null culture is turned into the invariant culture by the overload.
		AddDescription(constant, null!, description);
	}

	/// <summary>
	/// Adds a constant to the collection of known constants.
	/// </summary>
	/// <typeparam name="T">Constant type.</typeparam>
	/// <param name="constant">Constant to add.</param>
	/// <param name="description">Description to attach.</param>
	protected void AddDescription<T>(T constant, CultureInfo? culture, string description)
		where T : DatabaseConstant
	{
		Param.RequireNotNull(constant, nameof(constant));

		// Requires an exact type match, so a derived constant cannot be registered under its base
		// type's key.
		if (typeof(T) != constant.GetType())
		{
			throw new ArgumentException("Generic type argument must exactly match constant type");
		}

		// A null culture and the invariant culture share one key.
		culture ??= CultureInfo.InvariantCulture;
		var key = (constant.GetType(), constant.Value, culture);
		// Registering the same type, value and culture twice throws from Dictionary.Add.
		descriptions.Add(key, ValueAndDescription.Create(constant, description));
	}

	/// <summary>
	/// Gets the description of the specified constant type and value.
	/// </summary>
	/// <typeparam name="T">Constant type.</typeparam>
	/// <param name="value">Constant value.</param>
	/// <returns>Description.</returns>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public string GetDescription<T>(string value)
	{
		return GetDescription(typeof(T), value, null!);
	}

	public string GetDescription<T>(string value, CultureInfo culture)
	{
		return GetDescription(typeof(T), value, culture);
	}

	public string GetDescription(Type type, string value, CultureInfo? culture)
	{
		return GetValueAndDescription(type, value, culture).Description;
	}

	/// <summary>
	/// A null constant, such as the one PrependNull puts first, has an empty description.
	/// </summary>
	public string GetDescription<T>(T constant, CultureInfo? culture)
		where T : DatabaseConstant
	{
		return constant is null ? string.Empty : GetDescription(constant.GetType(), constant.Value, culture);
	}

	/// <summary>
	/// The pair registered for the exact type and value in the culture or the nearest of its
	/// parents, up to the invariant culture; an unknown one throws.
	/// </summary>
	IValueAndDescription<DatabaseConstant> GetValueAndDescription(Type type, string value, CultureInfo? culture)
	{
		Param.RequireNotNull(type, nameof(type));

		culture ??= CultureInfo.InvariantCulture;
		for (var current = culture; ; current = current.Parent)
		{
			if (descriptions.TryGetValue((type, value, current), out var valueAndDescription))
			{
				return valueAndDescription;
			}

			if (current.Equals(CultureInfo.InvariantCulture))
			{
				throw new KeyNotFoundException($"No description for {type.Name} '{value}' in culture '{culture.Name}'.");
			}
		}
	}

	ValueAndDescription<T> GetValueAndDescription<T>(T constant, CultureInfo? culture)
		where T : DatabaseConstant
	{
		// A null constant gives a null result. CreateValuesWithDescriptions then puts an empty
		// description in its place.
		if (constant is null)
		{
			return null!;
		}

		return (ValueAndDescription<T>)GetValueAndDescription(typeof(T), constant.Value, culture);
	}

	/// <summary>
	/// Gets all known constant values and corresponding descriptions for a particular constant type.
	/// </summary>
	/// <typeparam name="T">Constant type.</typeparam>
	/// <returns>All known constant values and descriptions.</returns>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public IList<ValueAndDescription<T>> GetValuesWithDescriptions<T>(IEnumerable<T> values)
		where T : DatabaseConstant
	{
		return GetValuesWithDescriptions(values, null!);
	}

	public IList<ValueAndDescription<T>> GetValuesWithDescriptions<T>(IEnumerable<T> values, CultureInfo culture)
		where T : DatabaseConstant
	{
		Param.RequireNotNull(values, nameof(values));

		// Caching applies only to typed collections, since they are reused instances. Any other
		// sequence is rebuilt on every call.
		if (values is ITypedDatabaseConstantCollection<DatabaseConstant> collection)
		{
			culture ??= CultureInfo.InvariantCulture;
			IEnumerable descriptionsList;
			var key = (collection, culture);

			// The lock covers both the check and the add, so two threads cannot build and add the
			// same key.
			lock (descriptionsLists)
			{
				if (!descriptionsLists.TryGetValue(key, out descriptionsList))
				{
					descriptionsList = CreateValuesWithDescriptions(values, culture);
					descriptionsLists.Add(key, descriptionsList);
				}
			}

			// The cached list was built for the T of the call that created it, and this cast
			// assumes each collection is always requested with that same T.
			return (IList<ValueAndDescription<T>>)descriptionsList;
		}

		// On this path culture may still be null and is passed on unchanged.
		return CreateValuesWithDescriptions(values, culture);
	}

	ReadOnlyCollection<ValueAndDescription<T>> CreateValuesWithDescriptions<T>(IEnumerable<T> values, CultureInfo culture)
		where T : DatabaseConstant
	{
		// The result is materialized into an array, so later changes to values do not affect it.
		return new ReadOnlyCollection<ValueAndDescription<T>>(values
			.Select(v => GetValueAndDescription(v, culture) ?? ValueAndDescription.Create<T>(null!, string.Empty))
			.ToArray());
	}

	/// <summary>
	/// Gets all known constant values and corresponding descriptions for a particular constant type.
	/// </summary>
	/// <typeparam name="T">Constant type.</typeparam>
	/// <returns>All known constant values and descriptions.</returns>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public IList<string> GetDescriptions<T>(IEnumerable<T> values)
		where T : DatabaseConstant
	{
		return GetDescriptions(values, null!);
	}

	/// <summary>
	/// Gets all known constant values and corresponding descriptions for a particular constant type.
	/// </summary>
	/// <typeparam name="T">Constant type.</typeparam>
	/// <returns>All known constant values and descriptions.</returns>
	public IList<string> GetDescriptions<T>(IEnumerable<T> values, CultureInfo culture)
		where T : DatabaseConstant
	{
		Param.RequireNotNull(values, nameof(values));

		return values.Select(value => GetDescription(value, culture))
			.ToList();
	}
}
