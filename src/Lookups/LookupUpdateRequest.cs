using Elvatra.Common.Utility;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Elvatra.Common.Lookups;
/// <summary>
/// Server request to retrieve table updates for a specific lookup id.
/// </summary>

class LookupUpdateRequest
{
	/// <summary>
	/// Request fields are written and read in the order lookupId, minimumRowVersion, tableVersion,
	/// which yields 4 + 8 + 16 = 28 bytes per record.
	/// </summary>
	readonly int lookupId;
	readonly long minimumRowVersion;
	readonly Guid tableVersion;

	public LookupUpdateRequest(int lookupId, long minimumRowVersion, Guid tableVersion)
	{
		this.lookupId = lookupId;
		this.minimumRowVersion = minimumRowVersion;
		this.tableVersion = tableVersion;
	}

	/// <summary>
	/// Gets the lookup identifier.
	/// </summary>
	public int LookupId => lookupId;

	/// <summary>
	/// Gets the minimum row version.  If greater than or equal to the server table
	/// version, then no updates need to be returned.
	/// </summary>
	public long MinimumRowVersion => minimumRowVersion;

	/// <summary>
	/// Gets the table version.  The random identifier guaranteeing that a refresh
	/// is required if the server is rebuilt.
	/// </summary>
	public Guid TableVersion => tableVersion;
}
