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

	protected ObjectDataReaderBase(IEnumerable items)
	{
		Param.RequireNotNull(items, nameof(items));

		itemsEnumerator = items.GetEnumerator();
		currentIndex = -1;
	}

	public bool IsClosed { get; private set; }

	protected object CurrentItem => itemsEnumerator.Current;

	protected int CurrentIndex => currentIndex;

	public int Depth { get; }

	public int RecordsAffected { get; }

	/// <summary>
	/// Name lookup goes through GetOrdinal to an ordinal and then to the abstract GetValue.
	/// </summary>
	public object this[string name] => GetValue(GetOrdinal(name));

	public object this[int i] => GetValue(i);

	public bool Read()
	{
		if (IsClosed || !itemsEnumerator.MoveNext())
		{
			return false;
		}

		currentIndex++;
		return true;
	}

	/// <summary>
	/// A sequence of objects is one result set.
	/// </summary>
	public bool NextResult() => false;

	/// <summary>
	/// No schema; DataTable.Load then builds its columns from the field names and types.
	/// </summary>
	public DataTable GetSchemaTable() => null;

	public void Close()
	{
		IsClosed = true;
		(itemsEnumerator as IDisposable)?.Dispose();
	}

	public void Dispose() => Close();

	public int GetOrdinal(string name)
	{
		for (int i = 0; i < FieldCount; i++)
		{
			if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase))
			{
				return i;
			}
		}

		throw new IndexOutOfRangeException($"No field named '{name}'.");
	}

	public int GetValues(object[] values)
	{
		int count = Math.Min(values.Length, FieldCount);
		for (int i = 0; i < count; i++)
		{
			values[i] = GetValue(i);
		}

		return count;
	}

	public bool IsDBNull(int i) => GetValue(i) is null or DBNull;

	public string GetDataTypeName(int i) => GetFieldType(i).Name;

	public bool GetBoolean(int i) => (bool)GetValue(i);

	public byte GetByte(int i) => (byte)GetValue(i);

	public char GetChar(int i) => (char)GetValue(i);

	public DateTime GetDateTime(int i) => (DateTime)GetValue(i);

	public decimal GetDecimal(int i) => (decimal)GetValue(i);

	public double GetDouble(int i) => (double)GetValue(i);

	public float GetFloat(int i) => (float)GetValue(i);

	public Guid GetGuid(int i) => (Guid)GetValue(i);

	public short GetInt16(int i) => (short)GetValue(i);

	public int GetInt32(int i) => (int)GetValue(i);

	public long GetInt64(int i) => (long)GetValue(i);

	public string GetString(int i) => (string)GetValue(i);

	public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
	{
		return CopyField((byte[])GetValue(i), fieldOffset, buffer, bufferoffset, length);
	}

	public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
	{
		return CopyField(((string)GetValue(i)).ToCharArray(), fieldoffset, buffer, bufferoffset, length);
	}

	public IDataReader GetData(int i) => throw new NotSupportedException();

	/// <summary>
	/// Copies part of a field as IDataRecord describes: a null buffer asks for the field's length.
	/// </summary>
	static long CopyField<T>(T[] field, long fieldOffset, T[] buffer, int bufferOffset, int length)
	{
		if (buffer == null)
		{
			return field.Length;
		}

		int count = (int)Math.Max(0, Math.Min(length, field.Length - fieldOffset));
		Array.Copy(field, fieldOffset, buffer, bufferOffset, count);
		return count;
	}
}
