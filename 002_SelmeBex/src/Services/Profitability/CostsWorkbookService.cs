/*
 * Immutable records hold the rows of a costs workbook: supply goods, monthly expenses, per-item
 * averages and per-barcode and per-supply costs, grouped into one data record, plus an error that
 * points at a sheet and row.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace SelmeBex.Services.Profitability
{
    /// <summary>
    /// Costs are nullable here, and the trailing Marketplace and Store may be omitted by callers.
    /// </summary>
    public sealed record CostsWorkbookSupplyGoodRow(
        long SupplyId,
        long NmId,
        string Title,
        string TechSize,
        string Barcode,
        int AcceptedQuantity,
        decimal? UnitCost,
        decimal? FulfillmentCost,
        string Marketplace = "",
        string Store = "");

    /// <summary>
    /// The period is split into separate Year and Month integers; trailing members are optional.
    /// </summary>
    public sealed record CostsWorkbookExpenseRow(
        int Year,
        int Month,
        string VendorCode,
        string Category,
        decimal Amount,
        string Stores = "",
        int SelfBuyoutUnits = 0,
        string WbSelfBuyoutSrid = "");

    public sealed record CostsWorkbookAverageRow(long NmId, string Title, decimal UnitCost, decimal FulfillmentCost);

    /// <summary>
    /// Null costs mark a barcode still waiting for its costs.
    /// </summary>
    public sealed record CostsWorkbookBarcodeRow(
        long NmId,
        string Title,
        string TechSize,
        string Barcode,
        decimal? UnitCost,
        decimal? FulfillmentCost,
        string Marketplace,
        string Store);

    /// <summary>
    /// Unlike the barcode row, both costs are non-nullable, so every supply row carries concrete
    /// values.
    /// </summary>
    public sealed record CostsWorkbookSupplyRow(long SupplyId, long NmId, string Barcode, decimal UnitCost, decimal FulfillmentCost);

    public sealed record CostsWorkbookData(
        IReadOnlyList<CostsWorkbookAverageRow> AverageCosts,
        IReadOnlyList<CostsWorkbookBarcodeRow> BarcodeCosts,
        IReadOnlyList<CostsWorkbookSupplyRow> SupplyCosts,
        IReadOnlyList<CostsWorkbookExpenseRow> ExternalExpenses);

    /// <summary>
    /// Row is an integer position within Sheet.
    /// </summary>
    public sealed record CostsWorkbookRowError(string Sheet, int Row, string Error);
}
