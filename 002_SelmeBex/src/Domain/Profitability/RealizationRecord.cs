/*
 * Holds one realization detail row as an immutable record with init-only properties: identifiers,
 * text fields that default to empty strings, a quantity, decimal money amounts and currency fields
 * that default to RUB at a rate of 1. As a record, two instances with equal property values
 * compare equal.
 */
namespace SelmeBex.Domain.Profitability;

/// <summary>
/// Represents one normalized realization detail row.
/// </summary>
public sealed record RealizationRecord
{
    public long ReportId { get; init; }

    public long RrdId { get; init; }

    public long SupplyId { get; init; }

    public int NmId { get; init; }

    /// <summary>
    /// The date fields are kept as text and not parsed here; an unset date reads as an empty
    /// string, not null.
    /// </summary>
    public string DateFrom { get; init; } = string.Empty;

    public string DateTo { get; init; } = string.Empty;

    public string CreateDate { get; init; } = string.Empty;

    public string ReportDate { get; init; } = string.Empty;

    public string SaleDate { get; init; } = string.Empty;

    public string OrderDate { get; init; } = string.Empty;

    public string SubjectName { get; init; } = string.Empty;

    public string BrandName { get; init; } = string.Empty;

    public string VendorCode { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string TechSize { get; init; } = string.Empty;

    public string Sku { get; init; } = string.Empty;

    public string DocTypeName { get; init; } = string.Empty;

    public string SellerOperName { get; init; } = string.Empty;

    public string Srid { get; init; } = string.Empty;

    public string BonusTypeName { get; init; } = string.Empty;

    public string DeliveryMethod { get; init; } = string.Empty;

    public int Quantity { get; init; }

    /// <summary>
    /// Money fields use decimal, so adding amounts avoids binary floating-point rounding.
    /// </summary>
    public decimal RetailAmount { get; init; }

    public decimal RetailPriceWithDisc { get; init; }

    public decimal WbReward { get; init; }

    public decimal KvvBase { get; init; }

    public decimal SalesCommission { get; init; }

    public decimal DeliveryService { get; init; }

    public decimal ForPay { get; init; }

    public decimal AcquiringFee { get; init; }

    public decimal AcquiringPercent { get; init; }

    public decimal Deduction { get; init; }

    public decimal Penalty { get; init; }

    public decimal PaidStorage { get; init; }

    public decimal PaidAcceptance { get; init; }

    public decimal AdditionalPayment { get; init; }

    public decimal CashbackAmount { get; init; }

    public decimal CashbackDiscount { get; init; }

    public decimal CashbackCommissionChange { get; init; }

    public decimal PaymentSchedule { get; init; }

    /// <summary>
    /// Both currency codes default to "RUB" and the rate defaults to 1, so a row built without
    /// currency data reads as same-currency at parity.
    /// </summary>
    public string CurrencyCode { get; init; } = "RUB";

    public string SourceCurrencyCode { get; init; } = "RUB";

    /// <summary>
    /// The record only carries the rate; nothing here converts the amounts with it.
    /// </summary>
    public decimal CurrencyRate { get; init; } = 1m;
}
