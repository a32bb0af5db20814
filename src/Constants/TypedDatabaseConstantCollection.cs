using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Linq;

namespace Elvatra.Common.Constants;
/// <summary>
/// A collection of associated <see cref="DatabaseConstant"/> types.
/// </summary>
/// <typeparam name="T">Type of constant that provides this collection.</typeparam>
public class TypedDatabaseConstantCollection<T> : ReadOnlyCollection<T>, ITypedDatabaseConstantCollection<T>
	where T : DatabaseConstant
{
	readonly WithNullCollection withNullPrepended;

	/// <summary>
	/// Initializes a new instance of the <see cref="TypedDatabaseConstantCollection{T}"/> class
	/// with the specified sequence of items.
	/// </summary>
	/// <param name="values">Items to put into collection.</param>
	/// <exception cref="ArgumentException">Duplicate values.</exception>
	public TypedDatabaseConstantCollection(IEnumerable<T> values)
		: this(values.ToArray())
	{ }

	/// <summary>
	/// Initializes a new instance of the <see cref="TypedDatabaseConstantCollection{T}"/> class
	/// with the specified sequence of items.
	/// </summary>
	/// <param name="values">Items to put into collection.</param>
	/// <exception cref="ArgumentException">Duplicate values.</exception>
	public TypedDatabaseConstantCollection(params T[] values)
		: base(values)
	{
		ThrowIfHasDuplicates();
		// Built after the duplicate check, so the prepended copy always comes from valid contents.
		withNullPrepended = new WithNullCollection(this);
	}

	/// <summary>
	/// Validates tha the collection didn't find a duplicate.
	/// </summary>
	/// <exception cref="ArgumentException">Duplicate value.</exception>
	void ThrowIfHasDuplicates()
	{
		// Uniqueness uses T's equality. The error message shows the Value of the first repeated
		// item.
		var seen = new HashSet<T>();
		foreach (var value in this)
		{
			if (!seen.Add(value))
			{
				throw new ArgumentException($"Duplicate key: {value.Value}");
			}
		}
	}

	/// <summary>
	/// Validates a string as being present in the collection.
	/// </summary>
	/// <param name="value">Potential item value.</param>
	/// <returns>The value argument that was passed.</returns>
	/// <exception cref="ArgumentException">No value wqith the specified string.</exception>
	public string CheckValue(string value)
	{
		// Used only for its side effect, the throw on an unknown value. A null value passes
		// without complaint.
		SelectByValue(value);
		return value;
	}

	/// <summary>
	/// Finds the item with the specified string value if found.
	/// </summary>
	/// <param name="value">Item string value.</param>
	/// <returns>Matching item or null.</returns>
	public T? SelectByValue(string value)
	{
		// Null means no selection and returns null instead of throwing.
		if (value is null)
		{
			return null;
		}

		// Leading and trailing whitespace is trimmed before comparing, but the comparison itself
		// is exact and case-sensitive.
		value = value.Trim();

		// This cast depends on the constructor passing a T[] to the base, which keeps it as Items.
		foreach (var item in (T[])Items)
		{
			if (item.Value == value)
			{
				return item;
			}
		}

		// An unmatched value throws, so a non-null result always means a real match.
		return ThrowValueNotFoundException(value);
	}

	static T ThrowValueNotFoundException(string value)
	{
		throw new ArgumentException($"Value '{value}' is not valid.", nameof(value));
	}

	/// <summary>
	/// Gets a read-only collection with a null element prepended to the beginning of the
	/// sequence.
	/// </summary>
	/// <returns>A collection with a prepended null matching element.</returns>
	public IList<T> PrependNull() => withNullPrepended;

	/// <summary>
	/// A fixed copy made at construction, with the null element at index 0 and the parent's items
	/// after it.
	/// </summary>
	sealed class WithNullCollection : ReadOnlyCollection<T>, ITypedDatabaseConstantCollection<T>
	{
		public WithNullCollection(TypedDatabaseConstantCollection<T> parent) : base(PrependNull(parent))
		{
		}

		static T[] PrependNull(TypedDatabaseConstantCollection<T> withoutNull)
		{
			// The new array's slot 0 stays default (null), and for example 3 items become a length
			// of 4 with items at indexes 1 to 3.
			var withNull = new T[withoutNull.Count + 1];
			withoutNull.CopyTo(withNull, 1);
			return withNull;
		}
	}
}
