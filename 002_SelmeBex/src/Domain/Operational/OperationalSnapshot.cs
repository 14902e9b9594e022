/*
 * Records a timestamped capture of each product's orders, order sum, stock and discounted price,
 * identified by NmId, ProductId and marketplace.
 */
namespace SelmeBex.Domain.Operational;

public sealed record OperationalSnapshot
{
    public DateTimeOffset CapturedAt { get; init; }
    public IReadOnlyList<OperationalSnapshotRow> Rows { get; init; } = Array.Empty<OperationalSnapshotRow>();
}

public sealed record OperationalSnapshotRow
{
    public int NmId { get; init; }
    public string ProductId { get; init; } = "";
    /// <summary>
    /// Uses the same "Wildberries" default as OperationalProductRow.
    /// </summary>
    public string Marketplace { get; init; } = "Wildberries";
    public int Orders { get; init; }
    public decimal OrderSum { get; init; }
    public int StockQuantity { get; init; }
    public decimal DiscountedPrice { get; init; }
}
