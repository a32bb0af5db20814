using Elvatra.Common.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace Elvatra.Common.Data;

/// <summary>
/// A base class for a data reader that reads in-memory collections of objects (enumerable).
/// </summary>
/// <remarks>
/// This can be used as a .NET DataReader for bulk insert operations,
/// which is much more efficient for large amounts of data than manually inserting
/// records individually, or creating strings with ever-larger unions.  
/// 
/// Derived classes add the specific type-mapping features.
/// </remarks>
public abstract class ObjectDataReaderBase : IDataReader
{
	/// <summary>
	/// Holds a non-generic enumerator, so any IEnumerable can supply rows.
	/// </summary>
	IEnumerator itemsEnumerator;
	int currentIndex;

	public abstract Type GetFieldType(int i);

	public abstract string GetName(int i);

	public abstract int FieldCount { get; }

	public abstract object GetValue(int i);

	public bool IsClosed { get; }

	protected object CurrentItem { get; }

	protected int CurrentIndex { get; }

	public int Depth { get; }

	public int RecordsAffected { get; }

	/// <summary>
	/// Name lookup goes through GetOrdinal to an ordinal and then to the abstract GetValue.
	/// </summary>
	public object this[string name] => GetValue(GetOrdinal(name));

	public object this[int i] => GetValue(i);
}
