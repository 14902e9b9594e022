using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Services.Api;

namespace SelmeBex.Services.Analytics;

/// <summary>
/// Downloads WB paid storage reports into the paid storage history.
/// </summary>
public sealed class WbPaidStorageHistoryService(WbApiClient client, WbPaidStorageHistoryStore store)
{
    /// <summary>WB builds paid storage reports for at most eight days per request.</summary>
    public const int ChunkDays = 8;

    public async Task<IReadOnlyList<PaidStorageRecord>> RefreshAsync(
        StoreProfile profile, string token, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        var rows = await client.GetPaidStorageAsync(token, from, to, null, cancellationToken).ConfigureAwait(false);
        await store.SaveAsync(profile.Id, from, to, rows, cancellationToken).ConfigureAwait(false);
        return rows;
    }
}
