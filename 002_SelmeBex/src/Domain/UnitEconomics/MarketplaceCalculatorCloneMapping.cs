using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.UnitEconomics;

/// <summary>
/// Turns the captured state of both calculators into the entry saved for one marketplace. Both
/// sides are kept, so the entry can still be opened and switched to the other marketplace.
/// </summary>
public static class MarketplaceCalculatorCloneMapping
{
    /// <summary>
    /// The category names are the texts of the search boxes, so a typed name without a chosen
    /// category is restored as typed.
    /// </summary>
    public static CalculatorSavedCalculation CloneForMarketplace(
        MarketplaceKind marketplace,
        CalculatorSavedCalculation state,
        string wbCategoryText,
        string ozonCategoryText) => state with
    {
        ActiveMarketplaceIndex = marketplace == MarketplaceKind.Ozon ? 1 : 0,
        WbCategoryName = wbCategoryText.Trim(),
        OzonCategoryName = ozonCategoryText.Trim(),
        UpdatedAt = DateTimeOffset.Now
    };
}
