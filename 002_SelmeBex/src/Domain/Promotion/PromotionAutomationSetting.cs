/*
 * Immutable settings for promotion automation of one campaign in a store: stock thresholds,
 * cluster filtering limits and phrase patterns, plus the outcome of the latest check. Values are
 * set only through initializers or record with-expressions.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record PromotionAutomationSetting
{
    public string StoreId { get; init; } = "";
    public long CampaignId { get; init; }
    public bool Enabled { get; init; }
    public int MinimumStock { get; init; }
    public PromotionStockControlMode StockControlMode { get; init; }
    /// <summary>
    /// The collection properties default to empty arrays, so an instance created without them
    /// returns an empty sequence rather than null.
    /// </summary>
    public IReadOnlyCollection<string> ControlledSizes { get; init; } = Array.Empty<string>();
    public bool PausedByRule { get; init; }
    public string PauseRuleCode { get; init; } = "";
    public bool AutoClusterManagementEnabled { get; init; }
    public bool AutoMinusNewClusters { get; init; }
    /// <summary>
    /// Defaults to 100 when no value is given, while the other numeric thresholds default to zero.
    /// </summary>
    public int MinimumClusterImpressions { get; init; } = 100;
    public decimal MinimumClusterCtrPercent { get; init; }
    public decimal MaximumClusterCpcRubles { get; init; }
    public IReadOnlyCollection<string> PlusPhrasePatterns { get; init; } = Array.Empty<string>();
    public IReadOnlyCollection<string> MinusPhrasePatterns { get; init; } = Array.Empty<string>();
    public IReadOnlyCollection<string> KnownClusterKeys { get; init; } = Array.Empty<string>();
    public string LastAction { get; init; } = "";
    public string LastError { get; init; } = "";
    public DateTimeOffset? LastCheckedAt { get; init; }
}
