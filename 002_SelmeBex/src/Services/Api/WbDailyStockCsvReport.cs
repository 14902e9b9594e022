/*
 * Groups the set of covered dates with the daily stock quantities.
 */
using SelmeBex.Domain.Warehouse;
namespace SelmeBex.Services.Api
{
    public sealed record WbDailyStockCsvReport(
        IReadOnlySet<DateOnly> Dates,
        IReadOnlyList<WbDailyStockQuantity> Quantities);
}
