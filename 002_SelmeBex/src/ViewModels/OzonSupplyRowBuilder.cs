/*
 * Defines the input and output records for building supply-planning rows. The request bundles a
 * supply snapshot with catalog, economics, the date period, out-of-stock dates per string key,
 * demand sources and planning settings in days and percents. The result carries the built rows
 * plus a summary text.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.SupplyExcel;

namespace SelmeBex.ViewModels;

public sealed record OzonSupplyRowBuildRequest
{
    public required OzonSupplySnapshot Snapshot { get; init; }
    public IReadOnlyList<OzonProductModel> Catalog { get; init; } = [];
    public IReadOnlyCollection<MarketplaceProductMetric> Economics { get; init; } = [];
    public required DateOnly PeriodFrom { get; init; }
    public required DateOnly PeriodTo { get; init; }
    public IReadOnlyDictionary<string, IReadOnlyCollection<DateOnly>> OutOfStockDates { get; init; }
        = new Dictionary<string, IReadOnlyCollection<DateOnly>>();
    public SupplyDemandSource DemandSource { get; init; }
    public OzonHistoricalDemandResult FinanceDemand { get; init; } = OzonHistoricalDemandResult.Empty;
    public double AnalysisDays { get; init; }
    public double PurchaseDays { get; init; }
    public double LeadTimeDays { get; init; }
    public double SafetyStockPercent { get; init; }
    /// <summary>
    /// An unset request gets 100 here rather than 0; the other numeric settings default to 0.
    /// </summary>
    public double FallbackBuyoutPercent { get; init; } = 100d;
    public IReadOnlyList<OzonProfitabilityInput> FinanceInputs { get; init; } = [];
}

public sealed record OzonSupplyRowBuildResult
{
    public IReadOnlyList<SupplyProductRow> Rows { get; init; } = [];
    public string Summary { get; init; } = "";
}
