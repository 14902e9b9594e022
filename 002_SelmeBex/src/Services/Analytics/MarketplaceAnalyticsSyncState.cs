/*
 * Lifecycle states of a marketplace analytics sync, from missing to finished.
 */
namespace SelmeBex.Services.Analytics;

public enum MarketplaceAnalyticsSyncState
{
    Missing,
    Pending,
    Running,
    Succeeded,
    Failed
}
