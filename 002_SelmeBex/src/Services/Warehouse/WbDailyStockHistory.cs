namespace SelmeBex.Services.Warehouse;

/// <summary>
/// WB daily stock of a range: the days that were fully downloaded and the quantity of each
/// product on those days. Product ids are compared ordinally.
/// </summary>
public sealed class WbDailyStockHistory(
    IReadOnlySet<DateOnly> coveredDates,
    IReadOnlyDictionary<(DateOnly Day, string ProductId), int> quantities)
{
    public IReadOnlySet<DateOnly> CoveredDates { get; } = coveredDates;

    public IReadOnlyDictionary<(DateOnly Day, string ProductId), int> Quantities { get; } = quantities;

    /// <summary>Zero for a product without a row on that day.</summary>
    public int Quantity(DateOnly day, string productId) => Quantities.GetValueOrDefault((day, productId));
}
