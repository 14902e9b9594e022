/*
 * Raises or lowers a quantity in bulk, by a fixed amount or by a percentage of the current value.
 * The result never goes below zero.
 */
namespace SelmeBex.Domain.SupplyExcel;

public static class SupplyBulkQuantityPolicy
{
    public static int Adjust(int current, SupplyBulkQuantityOperation operation, SupplyBulkQuantityMode mode, double value)
    {
        var amount = double.IsNaN(value) ? 0 : Math.Max(0, value);
        // In percent mode, a current value of 37 and a value of 10 give 3.7, which rounds to 4.
        // NaN and negative inputs count as 0.
        var delta = mode == SupplyBulkQuantityMode.Percent
            ? (int)Math.Round(current * amount / 100, MidpointRounding.AwayFromZero)
            : (int)Math.Round(amount, MidpointRounding.AwayFromZero);
        var result = operation == SupplyBulkQuantityOperation.Increase ? current + delta : current - delta;
        return Math.Max(0, result);
    }

    public static bool IsEmptySize(int salesCount, int stockQuantity) =>
        salesCount == 0 && stockQuantity == 0;
}
