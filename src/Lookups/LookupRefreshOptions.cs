/*
 * Flags read by RefreshAsync and RefreshCoreAsync. All default to false, so a new instance starts
 * its own refresh without long polling or a forced full update.
 */
namespace Elvatra.Common.Lookups;

public class LookupRefreshOptions {
    private bool forceFullRefresh;
    private bool canJoinExistingRefresh;
    private bool canUseLongPolling;
    
    public bool ForceFullRefresh { get => this.forceFullRefresh; set => this.forceFullRefresh = value; }
    public bool CanUseLongPolling { get => this.canUseLongPolling; set => this.canUseLongPolling = value; }
    public bool CanJoinExistingRefresh { get => this.canJoinExistingRefresh; set => this.canJoinExistingRefresh = value; }
}
