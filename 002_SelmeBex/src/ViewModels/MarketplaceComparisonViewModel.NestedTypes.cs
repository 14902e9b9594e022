/*
 * Private nested helper types: a cache of WB report periods and Ozon profitability contexts keyed
 * by date range, and an init-only record holding one product's current and previous metrics with
 * display fields for export.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Channels;
using SelmeBex.ViewModels.DataTable;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using SelmeBex.Domain;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Controls;
using SelmeBex.Services.Analytics;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel : IDataTableHost, IDataTableColumnPresetHost, IDataTableRowPinHost
{
    /// <summary>
    /// Both collections start empty and are get-only, so callers fill them in place rather than
    /// replacing them.
    /// </summary>
    private sealed class DashboardCalculationCache
    {
        public List<WbProductReportPeriod> WbReports { get; } = [];
        /// <summary>
        /// Each DateFrom and DateTo pair maps to one context; Dictionary.Add on a repeated range
        /// throws.
        /// </summary>
        public Dictionary<(DateOnly DateFrom, DateOnly DateTo), MarketplaceProfitabilityContext> OzonContexts { get; } =
            new Dictionary<(DateOnly, DateOnly), MarketplaceProfitabilityContext>();
    }

    /// <summary>
    /// Required members must appear in every object initializer; the others take the defaults
    /// shown.
    /// </summary>
    private sealed record DashboardProductExportItem
    {
        public required MarketplaceProductMetric Product { get; init; }
        public MarketplaceProductMetric? PreviousProduct { get; init; }
        public required MarketplaceDashboardMetrics Current { get; init; }
        public required MarketplaceDashboardMetrics Previous { get; init; }
        public string Article { get; init; } = "";
        public string PhotoUrl { get; init; } = "";
        public string Category { get; init; } = "";
        public string Barcode { get; init; } = "";
        public string Comments { get; init; } = "";
        public decimal RevenueShare { get; init; }
        public string ProfitAbc { get; init; } = "—";
        public string RevenueAbc { get; init; } = "—";
        public int InWayToClientUnits { get; init; }
        public int InWayFromClientUnits { get; init; }
        /// <summary>
        /// Defaults to an empty array rather than null; SizeRowCount is a separate init value, not
        /// derived from this list.
        /// </summary>
        public IReadOnlyList<ProductAnalyticsSizeRow> SizeRows { get; init; } = Array.Empty<ProductAnalyticsSizeRow>();
        public int SizeRowCount { get; init; }
    }
}
