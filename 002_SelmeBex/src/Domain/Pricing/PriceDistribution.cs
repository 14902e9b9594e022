/*
 * Holds the data used for price work: a per-marketplace catalog item with its prices and a
 * fallback display label, a stage timer that builds log text, and per-slice price statistics
 * collected into a distribution snapshot. The timer gathers steps through Add, formats them with
 * FormatDuration and joins them in ToString, while Describe combines a total time with extra text
 * sections.
 */
using System.Diagnostics;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.Pricing;

/// <summary>
/// Товар с ценой на конкретной маркетплейс-площадке.
/// </summary>
public sealed record MarketplacePriceCatalogItem
{
    public required MarketplaceKind Marketplace { get; init; }

    /// <summary>Ключ каталога.</summary>
    public required string ProductId { get; init; }

    public string PlatformProductId { get; init; } = "";

    /// <summary>Артикул продавца.</summary>
    public string OfferId { get; init; } = "";

    public IReadOnlyCollection<string> EconomicsProductIds { get; init; } = [];

    public string ProductName { get; init; } = "";

    public decimal CurrentPrice { get; init; }

    public decimal BasePrice { get; init; }
    public decimal DiscountPercent { get; init; }

    public decimal MinimumPrice { get; init; }

    public decimal OldPrice { get; init; }

    public string CurrencyCode { get; init; } = "RUB";
    public bool EditableSizePrice { get; init; }

    /// <summary>Подпись для UI и логов: название, иначе артикул продавца, иначе ключ каталога.</summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(ProductName) ? ProductName :
        !string.IsNullOrWhiteSpace(OfferId) ? OfferId : ProductId;
}

/// <summary>
/// Замер этапов одного обновления цен.
/// </summary>
public sealed class PriceCollectionTiming
{
    private readonly List<string> _steps = [];

    public void Add(string step, TimeSpan elapsed)
    {
        // Zero and negative durations are dropped, so ToString lists only steps that took
        // measurable time.
        if (elapsed > TimeSpan.Zero)
        {
            _steps.Add($"{step} {FormatDuration(elapsed)}");
        }
    }

    /// <summary>
    /// The start value is a Stopwatch timestamp, and the elapsed time is measured from it up to the
    /// moment of this call.
    /// </summary>
    public void Add(string step, long startedTimestamp)
        => Add(step, Stopwatch.GetElapsedTime(startedTimestamp));

    public override string ToString() => string.Join(", ", _steps);

    /// <summary>Строка лога: общий замер и непустые секции через «;».</summary>
    public static string Describe(TimeSpan total, params string[] parts)
    {
        // Blank parts are skipped and the rest are trimmed; for example, 12.4 seconds with parts
        // "a", " " and " b " gives "Замер 12 с: a; b".
        var sections = parts
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part.Trim())
            .ToArray();

        var summary = $"Замер {FormatDuration(total)}";
        return sections.Length > 0 ? $"{summary}: {string.Join("; ", sections)}" : summary;
    }

    public static string FormatDuration(TimeSpan elapsed)
    {
        // Negative time is clamped to zero. Under ten seconds one decimal is shown with the
        // Russian comma (3.27 gives "3,3 с"); otherwise the value is rounded to whole seconds
        // (10.6 gives "11 с").
        var seconds = Math.Max(0, elapsed.TotalSeconds);
        return seconds < 10
            ? $"{seconds.ToString("0.0", RussianCulture)} с"
            : $"{Math.Round(seconds).ToString("0", RussianCulture)} с";
    }

    private static readonly System.Globalization.CultureInfo RussianCulture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
}

/// <summary>Сводка среза цен.</summary>
public sealed record PriceSliceStat
{
    public int Size { get; init; }

    public int SampleSize { get; init; }

    public int PricedCount { get; init; }
    public decimal? Median { get; init; }
    public decimal? Mean { get; init; }
    public decimal? WeightedMean { get; init; }
    public decimal? MinPrice { get; init; }
    public decimal? MaxPrice { get; init; }
}

/// <summary>
/// Распределение цен по срезам.
/// </summary>
public sealed record PriceDistributionSnapshot
{
    public IReadOnlyList<PriceSliceStat> Slices { get; init; } = [];

    public int ProductCount { get; init; }

    public int PricedProductCount { get; init; }

    /// <summary>
    /// Depends only on PricedProductCount, not on whether Slices has entries.
    /// </summary>
    public bool HasData => PricedProductCount > 0;
}
