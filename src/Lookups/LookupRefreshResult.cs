using Elvatra.Common.Utility;
using Elvatra.Common.DataTransfer;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Elvatra.Common.Lookups;
/// <summary>
/// Return type from lookup refresh operations.
/// </summary>
public class LookupRefreshResult
{
	private LookupRefreshResult(bool couldUpdate, bool wasUpdated)
	{
		CouldUpdate = couldUpdate;
		WasUpdated = wasUpdated;
	}

	/// <summary>
	/// Indicates the refresh was not completed because a connection could not be 
	/// made, or proper validation did not occur.
	/// </summary>
	public static LookupRefreshResult CouldNotUpdate { get; } = new LookupRefreshResult(false, false);

	/// <summary>
	/// Indicates the refresh operation was able to confirm that the contents are
	/// already up to date.
	/// </summary>
	public static LookupRefreshResult AlreadyUpToDate { get; } = new LookupRefreshResult(true, false);

	/// <summary>
	/// Indicates the refresh operation retrieved updates.
	/// </summary>
	public static LookupRefreshResult GotUpdates { get; } = new LookupRefreshResult(true, true);

	/// <summary>
	/// Gets a value indicating whether the refresh operation could complete, without
	/// taking other inputs into account.
	/// </summary>
	public bool CouldUpdate { get; private set; }

	/// <summary>
	/// Gets a value indicating whether the content was actually modified.
	/// </summary>
	public bool WasUpdated { get; private set; }
}
