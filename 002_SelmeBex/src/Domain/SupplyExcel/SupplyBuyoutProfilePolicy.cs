/*
 * Turns per-size order and buyout counts into a buyout rate. Also builds the string key that
 * identifies one size of a product.
 */
using System.Globalization;

namespace SelmeBex.Domain.SupplyExcel;

public readonly record struct SupplyBuyoutMeasurement(SupplyBuyoutSource Source, decimal Rate, int OrderCount)
{
    public bool IsMeasured => Source != SupplyBuyoutSource.None;
}

public static class SupplyBuyoutProfilePolicy
{
    public static SupplyBuyoutMeasurement Resolve(int sizeOrders, int sizeBuyouts)
    {
        // With no orders there is nothing to measure, so the source is None.
        if (sizeOrders <= 0)
            return new(SupplyBuyoutSource.None, 0m, 0);

        // The rate is buyouts divided by orders, capped to 0..1. For example, 3 buyouts out of 4
        // orders gives 0.75.
        var rate = Math.Clamp((decimal)Math.Max(0, sizeBuyouts) / sizeOrders, 0m, 1m);
        return new(SupplyBuyoutSource.Size, rate, sizeOrders);
    }

    public static string SizeKey(int nmId, string? barcode, string techSize) =>
        nmId.ToString(CultureInfo.InvariantCulture) + '\u001F' +
        (string.IsNullOrWhiteSpace(barcode) ? techSize.Trim().ToUpperInvariant() : barcode.Trim());
}
