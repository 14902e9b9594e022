/*
 * Holds one product's figures for a reporting period (funnel counts, stock, prices, advertising
 * and unit economics) and turns them into display text. Identity, funnel and delta values are
 * init-only, while economics, advertising and reference figures have setters and can be assigned
 * after construction. All text properties share a few private formatters: counts use
 * current-culture N0, rates use P1, and money goes through OperationalMoneyText. Many of them show
 * a dash when the marketplace is exactly "Ozon" or the underlying data is absent. Ratios go
 * through Divide, which returns zero for a zero denominator instead of throwing.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace SelmeBex.Domain.Operational;

public sealed class OperationalProductRow
{
    public string ProductId { get; init; } = "";
    /// <summary>
    /// Defaults to "Wildberries". The Ozon-specific display rules below compare this string exactly
    /// to "Ozon", so any other spelling gets the non-Ozon behaviour.
    /// </summary>
    public string Marketplace { get; init; } = "Wildberries";
    public int NmId { get; init; }
    public string Title { get; init; } = "";
    public string VendorCode { get; init; } = "";
    public string BrandName { get; set; } = "";
    public string Category { get; set; } = "";
    public string StoreName { get; set; } = "";

    public int Opens { get; init; }
    public int Carts { get; init; }
    public int Orders { get; init; }
    public decimal OrderSum { get; init; }
    public int Buyouts { get; init; }
    public decimal BuyoutSum { get; init; }
    public int Wishlists { get; init; }
    public int StockQuantity { get; init; }
    public int InWayToClient { get; set; }
    public int InWayFromClient { get; set; }
    public int SizesTotal { get; set; }
    public int SizesInStock { get; set; }
    public decimal Price { get; init; }
    public decimal DiscountedPrice { get; init; }
    public decimal ClubDiscountedPrice { get; init; }
    public decimal MarketplaceDiscountRate { get; init; }
    public decimal MarketplaceDiscountAmount { get; set; }
    public IReadOnlyList<OperationalAdvertisingBreakdown> AdvertisingBreakdowns { get; set; } =
        Array.Empty<OperationalAdvertisingBreakdown>();
    public IReadOnlyList<OperationalAdvertisingDay> AdvertisingDays { get; set; } =
        Array.Empty<OperationalAdvertisingDay>();
    public IReadOnlyList<OperationalReceiptDay> Receipts { get; set; } =
        Array.Empty<OperationalReceiptDay>();
    public IReadOnlyList<OperationalStorageDay> StorageDays { get; set; } =
        Array.Empty<OperationalStorageDay>();
    public IReadOnlyList<OperationalSizeStock> SizeStocks { get; set; } =
        Array.Empty<OperationalSizeStock>();
    public int PeriodDays { get; set; }
    public decimal OpenToCartRate { get; init; }
    public decimal CartToOrderRate { get; init; }
    public decimal BuyoutRate { get; init; }
    public int AdImpressions { get; set; }
    public int AdClicks { get; set; }
    public int AdBaskets { get; set; }
    public int AdOrders { get; set; }
    public int AdDirectOrders { get; set; }
    public int AdAssociatedOrders { get; set; }

    public decimal AdRevenue { get; set; }
    public decimal AdOrderedAmount { get; set; }
    public decimal AdSpend { get; set; }

    public decimal MarketplacePayout { get; set; }
    public decimal SalesUnits { get; set; }
    public decimal SalesAmount { get; set; }
    public decimal OrderAmount { get; set; }
    public decimal CostOfGoods { get; set; }
    public decimal OwnExpenses { get; set; }
    public decimal Tax { get; set; }
    public decimal TaxBase { get; set; }
    public decimal Logistics { get; set; }
    public decimal Commission { get; set; }
    public decimal Acquiring { get; set; }
    public decimal Storage { get; set; }
    public decimal UnitCost { get; set; }
    public decimal Roi { get; set; }
    public decimal ConfiguredTaxRate { get; set; }
    public decimal WbMediaSpend { get; set; }
    public decimal ReferenceSalesUnits { get; set; }
    public decimal ReferenceBuyouts { get; set; }
    public decimal ReferenceReturns { get; set; }
    public decimal ReferenceCancellations { get; set; }
    public decimal ReferenceSalesAmount { get; set; }
    public decimal ReferenceRealizationAmount { get; set; }
    public decimal ReferencePayout { get; set; }
    public decimal ReferenceTax { get; set; }
    public decimal ReferenceLogistics { get; set; }
    public decimal ReferenceCommission { get; set; }
    public decimal ReferenceAcquiring { get; set; }
    public decimal ReferenceCostOfGoods { get; set; }
    public decimal ReferenceUnitCost { get; set; }

    public bool HasReferenceEconomics { get; set; }

    /// <summary>
    /// Left out of JSON serialization. InWayText reads its HasTransitAtPeriodEnd flag, and a null
    /// context counts as "no transit data".
    /// </summary>
    [JsonIgnore]
    public OperationalCalculationContext? CalculationContext { get; set; }
    public decimal Profit { get; set; }
    public decimal Margin { get; set; }
    public bool HasProfitData { get; set; }

    public int OrdersDelta { get; init; }
    public decimal OrderSumDelta { get; init; }
    public int StockDelta { get; init; }
    public IReadOnlyList<SalesFunnelDay> Days { get; init; } = Array.Empty<SalesFunnelDay>();
    /// <summary>
    /// Whitespace-only values count as missing. For example, Title "  ", VendorCode "" and NmId 42
    /// give "nmID 42".
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Title)
            ? Title
            : !string.IsNullOrWhiteSpace(VendorCode)
                ? VendorCode
                : $"nmID {NmId}";
    /// <summary>
    /// Prefers ProductId. Otherwise NmId is formatted with the invariant culture, so it has no
    /// group separators.
    /// </summary>
    public string NmIdText =>
        !string.IsNullOrWhiteSpace(ProductId)
            ? ProductId
            : NmId.ToString(CultureInfo.InvariantCulture);

    public string MarketplaceText => Marketplace;

    public string OrdersText => Orders.ToString("N0", CultureInfo.CurrentCulture);
    public string OrdersDeltaText => Signed(OrdersDelta);
    public string OrderSumText => Money(OrderSum);
    public string OrderSumDeltaText => SignedMoney(OrderSumDelta);
    public string BuyoutsText => Buyouts.ToString("N0", CultureInfo.CurrentCulture);
    public string BuyoutSumText => Money(BuyoutSum);
    /// <summary>
    /// Funnel data counts as missing only for an Ozon row with zero opens and zero carts. Every
    /// other marketplace is always treated as having it. When it is missing, the open, cart and
    /// conversion texts show a dash.
    /// </summary>
    private bool HasFunnelData => Marketplace != "Ozon" || Opens > 0 || Carts > 0;
    /// <summary>
    /// Unlike HasFunnelData, this ignores the marketplace. With per-day rows it asks whether any
    /// day has funnel data, and with no days it falls back to nonzero opens or carts.
    /// </summary>
    public bool HasFunnelCoverage => Days.Count == 0
        ? Opens > 0 || Carts > 0
        : Days.Any(day => day.HasFunnel);
    public string OpensText => HasFunnelData ? Opens.ToString("N0", CultureInfo.CurrentCulture) : "—";
    public string CartsText => HasFunnelData ? Carts.ToString("N0", CultureInfo.CurrentCulture) : "—";
    public string WishlistsText => Wishlists.ToString("N0", CultureInfo.CurrentCulture);
    public string OpenToCartText => HasFunnelData ? Percent(OpenToCartRate) : "—";
    public string CartToOrderText => HasFunnelData ? Percent(CartToOrderRate) : "—";
    public string BuyoutRateText => Percent(BuyoutRate);
    public string StockText => StockQuantity.ToString("N0", CultureInfo.CurrentCulture);
    public string StockDeltaText => Signed(StockDelta);
    /// <summary>
    /// Ozon rows show transit only when the calculation context reports transit at period end.
    /// Everything else shows "+to / −from" with current-culture N0.
    /// </summary>
    public string InWayText => Marketplace == "Ozon" && CalculationContext?.HasTransitAtPeriodEnd != true
        ? "—"
        : $"+{InWayToClient:N0} / −{InWayFromClient:N0}";
    public string PriceText => Money(Price);
    public string DiscountedPriceText => Money(DiscountedPrice);
    /// <summary>
    /// A zero or negative club price shows a dash instead of a money value.
    /// </summary>
    public string ClubPriceText => ClubDiscountedPrice > 0 ? Money(ClubDiscountedPrice) : "—";
    public string MarketplaceDiscountText => Marketplace == "Ozon" ? "—" : Percent(MarketplaceDiscountRate);
    /// <summary>
    /// Ratios are CTR = clicks/impressions, CPC = spend/clicks, CPO = spend/orders and DRR =
    /// spend/OrderSum. For example, spend 500 with OrderSum 10000 gives DRR 0.05, which P1 renders
    /// as about 5.0%.
    /// </summary>
    public decimal AdCtr => Divide(AdClicks, AdImpressions);
    public decimal AdCpc => Divide(AdSpend, AdClicks);
    public decimal AdCpo => Divide(AdSpend, AdOrders);
    public decimal AdDrr => Divide(AdSpend, OrderSum);
    public string AdImpressionsText => AdImpressions.ToString("N0", CultureInfo.CurrentCulture);
    public string AdClicksText => AdClicks.ToString("N0", CultureInfo.CurrentCulture);
    public string AdOrdersText => AdOrders.ToString("N0", CultureInfo.CurrentCulture);
    public string AdSpendText => Money(AdSpend);
    public string AdCtrText => Percent(AdCtr);
    /// <summary>
    /// CPC, CPO and DRR texts show a dash when their denominator is zero, so Divide's zero is not
    /// shown as a real value. AdCtrText has no such guard and shows 0% for zero impressions.
    /// </summary>
    public string AdCpcText => AdClicks > 0 ? Money(AdCpc) : "—";
    public string AdCpoText => AdOrders > 0 ? Money(AdCpo) : "—";
    public string AdDrrText => OrderSum > 0 ? Percent(AdDrr) : "—";
    /// <summary>
    /// Profit and margin are shown only when HasProfitData is set, whatever their numeric values.
    /// </summary>
    public string ProfitText => HasProfitData ? Money(Profit) : "—";
    public string MarginText => HasProfitData ? Percent(Margin) : "—";
    public string CommentSummary { get; set; } = "";
    public string CommentTooltip { get; set; } = "";

    /// <summary>
    /// Returns the first breakdown whose segment matches. If there is none, it returns a new
    /// breakdown with only Segment set, so callers never get null. That new object is not added to
    /// AdvertisingBreakdowns.
    /// </summary>
    public OperationalAdvertisingBreakdown AdvertisingFor(OperationalAdvertisingSegment segment) =>
        AdvertisingBreakdowns.FirstOrDefault(item => item.Segment == segment)
        ?? new OperationalAdvertisingBreakdown { Segment = segment };
    private static string Money(decimal value) => OperationalMoneyText.Format(value);
    private static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);

    /// <summary>
    /// Only positive values get an explicit "+". Zero and negatives keep the culture's own
    /// formatting, so 5 gives "+5" and 0 gives "0".
    /// </summary>
    private static string Signed(int value) => value > 0
        ? $"+{value:N0}" : value.ToString("N0", CultureInfo.CurrentCulture);
    /// <summary>
    /// Adds "+" only for positive amounts. How negatives look is left to Money's formatting.
    /// </summary>
    private static string SignedMoney(decimal value) => (value > 0 ? "+" : "") + Money(value);

    private static decimal Divide(decimal numerator, decimal denominator) => denominator == 0
        ? 0m : numerator / denominator;
}
