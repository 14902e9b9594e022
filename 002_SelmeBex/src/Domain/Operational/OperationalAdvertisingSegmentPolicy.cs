/*
 * Maps raw campaign attributes to segment flags. Wildberries flags combine bid type, CPC payment
 * and a one-sided manual placement. Ozon gets a single segment chosen by payment first, then
 * placement or object type.
 */
namespace SelmeBex.Domain.Operational;

public static class OperationalAdvertisingSegmentPolicy
{
    public static OperationalAdvertisingSegment ForWildberries(string bidType, string paymentType, bool hasSearchBids = false, bool hasRecommendationBids = false)
    {
        // Bid type is trimmed and compared case-insensitively; any value other than unified or
        // manual stays None, though the CPC flag below can still be added.
        var segment = bidType.Trim().Equals("unified", StringComparison.OrdinalIgnoreCase)
            ? OperationalAdvertisingSegment.WbUnified
            : bidType.Trim().Equals("manual", StringComparison.OrdinalIgnoreCase)
                ? OperationalAdvertisingSegment.WbManual
                : OperationalAdvertisingSegment.None;
        if (paymentType.Trim().Equals("cpc", StringComparison.OrdinalIgnoreCase)) segment |= OperationalAdvertisingSegment.WbCpc;
        // A manual campaign gets a placement flag only when exactly one of the two bid kinds is
        // present; both or neither leave it plain WbManual.
        if (segment.HasFlag(OperationalAdvertisingSegment.WbManual) && hasSearchBids != hasRecommendationBids)
            segment |= hasSearchBids ? OperationalAdvertisingSegment.WbManualSearch : OperationalAdvertisingSegment.WbManualRecommendations;
        return segment;
    }

    public static OperationalAdvertisingSegment ForOzon(string paymentType, string advertisingObjectType, string placement)
    {
        // This is a substring match, so any payment type containing CPO or ORDER returns here
        // before placement or object type are read.
        if (Contains(paymentType, "CPO") || Contains(paymentType, "ORDER")) return OperationalAdvertisingSegment.OzonPayPerOrder;
        // Unlike payment, placement and object type are compared whole and without trimming.
        if (placement.Equals("PLACEMENT_SEARCH_AND_CATEGORY", StringComparison.OrdinalIgnoreCase) || advertisingObjectType.Equals("SKU", StringComparison.OrdinalIgnoreCase))
            return OperationalAdvertisingSegment.OzonSearchAndRecommendations;
        return OperationalAdvertisingSegment.OzonSearch;
    }

    private static bool Contains(string value, string fragment) => value.Contains(fragment, StringComparison.OrdinalIgnoreCase);
}
