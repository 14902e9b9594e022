/*
 * Holds the private records that WbApiClient uses for the detailed finance report.
 * FinanceDetailedDto carries one report row: numeric identifiers, dates kept as raw strings, text
 * descriptions, a quantity and decimal money amounts. Its ReportCurrency picks between two JSON
 * currency fields. FinanceDetailedRequest sets its Period to "weekly" when it is constructed.
 */
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api
{
    public sealed partial class WbApiClient : IDisposable
    {
        private sealed partial record StorageTaskResponse;

        /// <summary>
        /// Every property is init-only, so a row cannot change after deserialization; its dates
        /// stay unparsed strings for callers to interpret.
        /// </summary>
        private sealed record FinanceDetailedDto
        {
            public long ReportId { get; init; }

            public long RrdId { get; init; }

            public long GiId { get; init; }

            public int NmId { get; init; }

            public string? DateFrom { get; init; }

            public string? DateTo { get; init; }

            public string? CreateDate { get; init; }

            public string? RrDate { get; init; }

            public string? SaleDt { get; init; }

            public string? OrderDt { get; init; }

            public string? SubjectName { get; init; }

            public string? BrandName { get; init; }

            public string? VendorCode { get; init; }

            public string? Title { get; init; }

            public string? TechSize { get; init; }

            public string? Sku { get; init; }

            public string? DocTypeName { get; init; }

            public string? SellerOperName { get; init; }

            public string? Srid { get; init; }

            public string? BonusTypeName { get; init; }

            public string? DeliveryMethod { get; init; }

            public int Quantity { get; init; }

            public decimal RetailAmount { get; init; }

            public decimal RetailPriceWithDisc { get; init; }

            public decimal Vw { get; init; }

            public decimal VwNds { get; init; }

            public decimal KvwBase { get; init; }

            public decimal PpvzSalesCommission { get; init; }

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
            /// Currency and CurrencyName bind to the exact JSON names "currency" and
            /// "currency_name", whatever naming policy the serializer applies to the other
            /// properties.
            /// </summary>
            [JsonPropertyName("currency")]
            public string? Currency { get; init; }

            [JsonPropertyName("currency_name")]
            public string? CurrencyName { get; init; }

            /// <summary>
            /// JsonIgnore keeps this derived value out of serialized output, so the row does not
            /// gain a third currency field.
            /// </summary>
            [JsonIgnore]
            public string? ReportCurrency
            {
                get
                {
                    // Currency wins unless it is null, empty or whitespace. For example, Currency
                    // "  " with CurrencyName "RUB" yields "RUB", and if both are null the result
                    // is null.
                    return string.IsNullOrWhiteSpace(Currency)
                        ? CurrencyName
                        : Currency;
                }
            }
        }

        private sealed partial record FinanceDetailedRequest
        {
            public FinanceDetailedRequest()
            {
                // "weekly" is only the starting value; an object initializer runs after this
                // constructor and can replace it.
                Period = "weekly";
            }
        }
    }
}
