using System;
using System.Diagnostics.CodeAnalysis;

namespace Elvatra.Common.Data;

/// <summary>
/// Exception thrown when a lookup for a particular object fails because an
/// existing identifier does not exist in the database.
/// </summary>
public class PrimaryKeyNotFoundException : Exception
{
	/// <summary>
	/// Both the entity type and the missing integer key are kept, so a handler can tell which row
	/// was absent.
	/// </summary>
	readonly Type entityType;
	readonly int primaryKey;

	public PrimaryKeyNotFoundException(Type entityType, int primaryKey)
		: base($"{entityType?.Name} with primary key {primaryKey} was not found.")
	{
		this.entityType = entityType;
		this.primaryKey = primaryKey;
	}

	public Type EntityType => entityType;

	public int PrimaryKey => primaryKey;
}
