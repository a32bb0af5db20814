using System;
using System.Diagnostics.CodeAnalysis;

namespace Elvatra.Common.Data;

/// <summary>
/// Exception thrown when the row version of an object does not match the
/// actual row version.
/// </summary>
public class RowVersionChangedException : Exception
{
	/// <summary>
	/// Identifies the entity whose row version did not match, by type and integer key.
	/// </summary>
	readonly Type entityType;
	readonly int primaryKey;

	public RowVersionChangedException(Type entityType, int primaryKey)
		: base($"{entityType?.Name} with primary key {primaryKey} has a row version that does not match.")
	{
		this.entityType = entityType;
		this.primaryKey = primaryKey;
	}

	public Type EntityType => entityType;

	public int PrimaryKey => primaryKey;
}
