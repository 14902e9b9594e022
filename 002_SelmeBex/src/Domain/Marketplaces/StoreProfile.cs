/*
 * An immutable record for one saved marketplace account. It holds the connection identifiers, the
 * history depth, currency choices and tax settings. Properties marked JsonIgnore are derived from
 * the stored fields through the policy classes and are recomputed on each access, so their results
 * follow any policy change without a data migration.
 */
using System.Text.Json.Serialization;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.Marketplaces;

/// <summary>Сохранённый кабинет маркетплейса.</summary>
public sealed record StoreProfile
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public MarketplaceKind Marketplace { get; init; }
    /// <summary>
    /// Values outside the range the marketplace allows are kept as stored, and
    /// MarketplaceHistoryPolicy.NormalizeYears bounds them when the history is used.
    /// </summary>
    public int HistoryYears { get; init; } = MarketplaceHistoryPolicy.DefaultYears;
    public string ClientId { get; init; } = "";
    public string CampaignId { get; init; } = "";
    public string PerformanceClientId { get; init; } = "";
    /// <summary>Валюта, выбранная пользователем вручную; при отсутствии валюты API служит фолбэком.</summary>
    public string CurrencyCode { get; init; } = "RUB";
    /// <summary>Последняя валюта API. Не переписывается ручной валютой и хранится отдельно.</summary>
    public string DetectedCurrencyCode { get; init; } = "";
    public bool UseAutomaticCurrency { get; init; } = true;
    public DateTimeOffset? TokenExpiresAt { get; init; }
    public string? TaxSystem { get; init; }
    public double? TaxRatePercent { get; init; }
    public double? VatRatePercent { get; init; }

    [JsonIgnore]
    public bool HasTaxation => !string.IsNullOrWhiteSpace(TaxSystem);
    [JsonIgnore]
    public string TaxationText => HasTaxation
        ? $"{StoreTaxationPolicy.Title(StoreTaxationPolicy.Normalize(TaxSystem, TaxSystemOption.UsnIncome))} · {StoreTaxationPolicy.NormalizeRatePercent(TaxRatePercent):0.##}% · НДС {StoreTaxationPolicy.NormalizeVatRatePercent(VatRatePercent):0.##}%"
        : "Налог не выбран — используются общие настройки.";
    [JsonIgnore]
    public string EffectiveCurrencyCode => StoreCurrencyPolicy.ResolveEffective(this);
    [JsonIgnore]
    public string CurrencyModeText => !UseAutomaticCurrency
        ? EffectiveCurrencyCode + " (выбрана вручную)"
        : string.IsNullOrWhiteSpace(DetectedCurrencyCode)
            ? EffectiveCurrencyCode + " (ожидает проверки API)"
            : EffectiveCurrencyCode + " (определена API)";
    public string MarketplaceText => Marketplace switch
    {
        MarketplaceKind.Wildberries => "Wildberries",
        MarketplaceKind.Ozon => "Ozon",
        MarketplaceKind.YandexMarket => "Яндекс Маркет",
        _ => Marketplace.ToString()
    };
    /// <summary>
    /// DisplayName includes the effective currency, so it changes when the API detects a different
    /// currency.
    /// </summary>
    public string DisplayName => $"{Name} · {MarketplaceText} · {EffectiveCurrencyCode}";
}
