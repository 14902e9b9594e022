/*
 * Defines the records and rules for tracking Wildberries and Ozon prices. Each observation holds
 * one collection result for a target. The state record pairs targets with their observations, and
 * the batch result summarizes one run. PriceMonitoringPolicy checks and normalizes targets, reads
 * competitor ids from links or raw numbers, and converts between base and discounted prices.
 * ChangeKeyword uses Validate and HasSameIdentity and returns a new state record instead of
 * changing the one it is given.
 */
using System.Text.Json.Serialization;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.Pricing;

public sealed record PriceMonitorObservation
{
    /// <summary>
    /// The default id is a new GUID in "N" format, which is 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public required string TargetId { get; init; }
    public DateTimeOffset CollectedAt { get; init; } = DateTimeOffset.Now;
    public decimal? ProductPrice { get; init; }
    public decimal? PortalCardPrice { get; init; }
    public decimal? AveragePrice { get; init; }
    public decimal? MedianPrice { get; init; }
    public decimal? CompetitorPrice { get; init; }
    public string CompetitorProductName { get; init; } = "";
    public int ProductCount { get; init; }
    public PriceDistributionSnapshot Distribution { get; init; } = new();
    public int? HttpStatus { get; init; }
    public string Error { get; init; } = "";

    /// <summary>
    /// Timing is left out of System.Text.Json serialization, so it is lost when an observation is
    /// saved and loaded again.
    /// </summary>
    [JsonIgnore]
    public string Timing { get; init; } = "";

    /// <summary>
    /// A null price counts as zero here. ProductPrice and PortalCardPrice do not affect success.
    /// For example, status 200 with no error, AveragePrice null, MedianPrice 0 and CompetitorPrice
    /// 12.5 counts as successful.
    /// </summary>
    public bool IsSuccessful =>
        HttpStatus == 200 &&
        string.IsNullOrWhiteSpace(Error) &&
        ((AveragePrice ?? 0m) > 0m || (MedianPrice ?? 0m) > 0m || (CompetitorPrice ?? 0m) > 0m);
}

public sealed record PriceMonitoringState
{
    public IReadOnlyList<PriceMonitorTarget> Targets { get; init; } = Array.Empty<PriceMonitorTarget>();
    public IReadOnlyList<PriceMonitorObservation> Observations { get; init; } = Array.Empty<PriceMonitorObservation>();
}

public sealed record PriceMonitoringBatchResult
{
    public IReadOnlyList<PriceMonitorObservation> Observations { get; init; } = Array.Empty<PriceMonitorObservation>();
    /// <summary>
    /// These counts are computed again on every access by walking Observations.
    /// </summary>
    public int TotalCount => Observations.Count;
    public int SuccessfulCount => Observations.Count(observation => observation.IsSuccessful);
    public int FailedCount => TotalCount - SuccessfulCount;
    /// <summary>
    /// This is null when every observation succeeded or the list is empty. It can also be an empty
    /// string when a failure came from a non-200 status with no Error text.
    /// </summary>
    public string? FirstError => Observations.FirstOrDefault(observation => !observation.IsSuccessful)?.Error;
}

public static partial class PriceMonitoringPolicy
{
    public const decimal MaximumManualPrice = 1_000_000_000m;
    public const decimal MaximumDiscountPercent = 95m;

    public static decimal NormalizeDiscountPercent(decimal discountPercent)
    {
        // The value is checked before rounding, so 95.4 is rejected. A value of 12.5 passes and
        // rounds to 13.
        if (discountPercent is < 0m or > MaximumDiscountPercent)
            throw new InvalidOperationException($"Скидка должна быть от 0 до {MaximumDiscountPercent:0} %.");
        return Math.Round(discountPercent, 0, MidpointRounding.AwayFromZero);
    }

    public static decimal DiscountedPrice(decimal basePrice, decimal discountPercent)
    {
        // Unlike NormalizeDiscountPercent, out-of-range input is clamped to 0–99 instead of
        // rejected. For example, 1000 at 15% gives 850.00.
        var discount = Math.Clamp(discountPercent, 0m, 99m) / 100m;
        return Math.Round(basePrice * (1m - discount), 2, MidpointRounding.AwayFromZero);
    }

    public static decimal NormalizeManualPrice(decimal price)
    {
        if (price <= 0m || price > MaximumManualPrice)
            throw new InvalidOperationException($"Цена должна быть больше нуля и не превышать {MaximumManualPrice:N0}.");
        return Math.Round(price, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// This is the inverse of DiscountedPrice, rounded to whole units. For example, 850 at 15%
    /// gives 850 / 0.85 = 1000. Clamping at 99 keeps the divisor at least 0.01.
    /// </summary>
    public static decimal WbBasePriceForDiscountedPrice(decimal discountedPrice, decimal discountPercent)
    {
        var normalized = NormalizeManualPrice(discountedPrice);
        var discount = Math.Clamp(discountPercent, 0m, 99m) / 100m;
        return Math.Round(normalized / (1m - discount), 0, MidpointRounding.AwayFromZero);
    }

    public static PriceMonitorTarget Validate(PriceMonitorTarget source)
    {
        if (source.Marketplace is not (MarketplaceKind.Wildberries or MarketplaceKind.Ozon))
            throw new InvalidOperationException("Мониторинг цен доступен только для Wildberries и Ozon.");
        if (string.IsNullOrWhiteSpace(source.StoreId))
            throw new InvalidOperationException("Выберите магазин.");
        if (source.ProductId <= 0)
            throw new InvalidOperationException("Выберите свой товар.");

        var keyword = source.Keyword.Trim();
        var url = source.CompetitorUrl.Trim();
        var competitorId = source.CompetitorProductId;

        // Only the identity fields of the chosen mode survive, so HasSameIdentity and later steps
        // never see leftover data from the other mode.
        if (source.Mode == PriceMonitoringMode.Keyword)
        {
            if (keyword.Length < 2)
                throw new InvalidOperationException("Ключевой запрос должен содержать минимум два символа.");
            competitorId = 0;
            url = "";
        }
        else
        {
            // When no positive id is stored, it is parsed from the URL. A bad URL throws here.
            if (competitorId <= 0)
                competitorId = ParseCompetitorProductId(url, source.Marketplace);
            if (competitorId == source.ProductId)
                throw new InvalidOperationException("Ссылка конкурента ведёт на выбранный собственный товар.");
            keyword = "";
        }

        if (source.Marketplace == MarketplaceKind.Wildberries && source.Destination == 0)
            throw new InvalidOperationException("Выберите регион Wildberries.");

        var isOzon = source.Marketplace == MarketplaceKind.Ozon;

        // On Ozon, Destination is forced to 0 and the region is always the Moscow catalog entry.
        // On Wildberries, a missing region name falls back to "dest N".
        return source with
        {
            Id = string.IsNullOrWhiteSpace(source.Id) ? Guid.NewGuid().ToString("N") : source.Id.Trim(),
            StoreId = source.StoreId.Trim(),
            ProductName = string.IsNullOrWhiteSpace(source.ProductName) ? (isOzon ? $"SKU {source.ProductId}" : $"Артикул {source.ProductId}") : source.ProductName.Trim(),
            Keyword = keyword,
            CompetitorProductId = competitorId,
            CompetitorUrl = url,
            Destination = isOzon ? 0 : source.Destination,
            RegionName = isOzon ? WbSearchRegionCatalog.Moscow.Name : string.IsNullOrWhiteSpace(source.RegionName) ? $"dest {source.Destination}" : source.RegionName.Trim()
        };
    }

    /// <summary>
    /// The new keyword goes through Validate, so it is trimmed and must be at least two characters
    /// long. LastAttemptAt and LastError are cleared so the target is treated as never checked.
    /// </summary>
    public static PriceMonitoringState ChangeKeyword(PriceMonitoringState state, string targetId, string keyword)
    {
        ArgumentNullException.ThrowIfNull(state);
        var target = state.Targets.FirstOrDefault(target => string.Equals(target.Id, targetId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("Отслеживание не найдено.");
        if (target.Mode != PriceMonitoringMode.Keyword)
            throw new InvalidOperationException("Запрос меняется только у отслеживания по ключевому запросу.");

        var updated = Validate(target with
        {
            Keyword = keyword,
            LastAttemptAt = null,
            LastError = ""
        });
        // The comparison is ordinal, after trimming. A change only in letter case still counts as
        // a change, but an unchanged keyword returns the same state object without any reset.
        if (string.Equals(updated.Keyword, target.Keyword, StringComparison.Ordinal))
            return state;

        // The target itself is excluded from this check. Only other targets with the same identity
        // cause a conflict.
        if (state.Targets.Any(other =>
                !string.Equals(other.Id, targetId, StringComparison.Ordinal) &&
                HasSameIdentity(other, updated)))
            throw new InvalidOperationException("Отслеживание этого товара по такому запросу уже добавлено.");

        // The target's old observations are dropped because they were collected for the previous
        // keyword.
        return state with
        {
            Targets = state.Targets.Select(target =>
                string.Equals(target.Id, targetId, StringComparison.Ordinal) ? updated : target).ToArray(),
            Observations = state.Observations.Where(observation =>
                    !string.Equals(observation.TargetId, targetId, StringComparison.Ordinal))
                .ToArray()
        };
    }

    public static bool HasSameIdentity(PriceMonitorTarget left, PriceMonitorTarget right)
    {
        // StoreId uses ordinal string equality here, while keywords are compared ignoring case
        // under the current culture.
        if (left.StoreId != right.StoreId ||
            left.Marketplace != right.Marketplace ||
            left.Mode != right.Mode ||
            left.ProductId != right.ProductId ||
            left.Destination != right.Destination)
        {
            return false;
        }

        return left.Mode == PriceMonitoringMode.Keyword
            ? string.Equals(left.Keyword, right.Keyword, StringComparison.CurrentCultureIgnoreCase)
            : left.CompetitorProductId == right.CompetitorProductId;
    }

    public static string BuildProductPageUrl(MarketplaceKind marketplace, long productId) =>
        marketplace == MarketplaceKind.Ozon
            ? $"https://www.ozon.ru/product/{productId}/"
            : $"https://www.wildberries.ru/catalog/{productId}/detail.aspx";

    /// <summary>
    /// A plain positive number is taken as the id first. Input of 0 or a negative number falls
    /// through to the link patterns.
    /// </summary>
    public static long ParseCompetitorProductId(string source, MarketplaceKind marketplace)
    {
        var value = source.Trim();
        if (long.TryParse(value, out var direct) && direct > 0)
            return direct;

        var match = marketplace switch
        {
            MarketplaceKind.Wildberries => WbProductIdRegex().Match(value),
            MarketplaceKind.Ozon => OzonProductIdRegex().Match(value),
            _ => System.Text.RegularExpressions.Match.Empty
        };
        if (match.Success && long.TryParse(match.Groups["id"].Value, out var parsed) && parsed > 0)
            return parsed;

        throw new InvalidOperationException(marketplace == MarketplaceKind.Ozon
            ? "Вставьте ссылку на товар Ozon или его SKU."
            : "Вставьте ссылку на товар Wildberries или его артикул.");
    }

    /// <summary>
    /// This takes the digits after "/catalog/", or from an "nm=" query parameter.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?:/catalog/|[?&]nm=)(?<id>\d+)", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex WbProductIdRegex();

    /// <summary>
    /// The optional slug ends at its last hyphen, so "/product/item-2-67890/" gives 67890. The
    /// digits must be followed by "/", "?", "#" or the end of the text.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"/product/(?:[^/?#]*-)?(?<id>\d+)(?:/|$|[?#])", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex OzonProductIdRegex();
}
