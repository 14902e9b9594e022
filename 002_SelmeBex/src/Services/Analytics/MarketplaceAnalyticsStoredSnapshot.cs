using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Analytics;

/// <summary>
/// One stored period with its raw snapshot row. The payload is deserialized on first use of
/// Snapshot, so listing periods does not parse every payload.
/// </summary>
internal sealed class MarketplaceAnalyticsStoredSnapshot(
    MarketplaceAnalyticsPeriod period,
    int rawSchemaVersion,
    string rawSnapshotPayloadJson,
    Func<string, MarketplaceRawAnalyticsSnapshot> deserialize)
{
    private readonly Lazy<MarketplaceRawAnalyticsSnapshot> _snapshot = new(() => deserialize(rawSnapshotPayloadJson));

    public MarketplaceAnalyticsPeriod Period { get; } = period;
    public int RawSchemaVersion { get; } = rawSchemaVersion;
    public string RawSnapshotPayloadJson { get; } = rawSnapshotPayloadJson;
    public DateOnly From => Period.From;
    public DateOnly To => Period.To;
    public DateTimeOffset? CompletedAt => Period.CompletedAt;
    public MarketplaceRawAnalyticsSnapshot Snapshot => _snapshot.Value;
}

/// <summary>
/// A stored period's state; RawCoverage is its range when a raw snapshot is saved for it.
/// </summary>
public sealed record MarketplaceAnalyticsPeriodState(
    DateOnly From,
    DateOnly To,
    MarketplaceAnalyticsSyncState State,
    MarketplaceHistoryPeriod? RawCoverage);
