/*
 * Covers the promotion (advertising) calls of the shared WB API client: it fetches daily
 * search-cluster statistics, posts minus-phrases for a campaign and product, and switches campaign
 * status. Helpers check and canonicalise placement, payment and bid strings, read a campaign id
 * from a response body, and check period bounds. Every network call goes through
 * SendWithRetryAsync with a factory that builds a fresh authorised request. Responses are then
 * checked by a success helper before anything is read, and all of them share the client's
 * _jsonOptions.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    /// <summary>
    /// Возвращает дневную статистику по поисковым кластерам через официальный advert-api.
    /// В запросе можно передать до 100 уникальных пар «кампания — товар», поэтому товары и кампании
    /// обрабатываются блоком одной операцией, без цикла по отдельным объявлениям.
    /// </summary>
    public async Task<IReadOnlyList<PromotionKeywordDailyStatistic>> GetPromotionKeywordDailyStatisticsAsync(
        string personalToken,
        IReadOnlyCollection<PromotionKeywordStatisticsRequestItem> items,
        DateOnly dateFrom,
        DateOnly dateTo,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        ArgumentNullException.ThrowIfNull(items);
        // DayNumber difference is exclusive, so at most 29 means at most 30 inclusive days: a span
        // with a difference of 29 passes, and one with 30 is rejected, as is a start after the
        // end.
        if (dateFrom > dateTo || dateTo.DayNumber - dateFrom.DayNumber > 29)
            throw new ArgumentException("Дневная статистика поисковых кластеров запрашивается максимум за 30 дней.");

        // Filtering comes before Distinct and Take, so invalid or repeated pairs do not use up any
        // of the 100 slots. Duplicates are judged by the request item's own equality, and pairs
        // beyond the first 100 are silently dropped.
        var normalizedItems = items
                              .Where(item => item.CampaignId > 0 && item.NmId > 0)
                              .Distinct()
                              .Take(100)
                              .Select(item => new PromotionKeywordDailyItemDto
                              {
                                  AdvertId = item.CampaignId,
                                  NmId = item.NmId,
                              })
                              .ToArray();
        // When nothing valid remains, no HTTP request is made at all.
        if (normalizedItems.Length == 0)
            return Array.Empty<PromotionKeywordDailyStatistic>();

        // Invariant culture keeps the yyyy-MM-dd form independent of the thread culture. The body
        // is serialised once and reused by every retry.
        var payload = JsonSerializer.Serialize(new PromotionKeywordDailyStatisticsRequestDto
        {
            From = dateFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            To = dateTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Items = normalizedItems,
        }, _jsonOptions);
        // A sent HttpRequestMessage cannot be sent again, so the lambda builds a new request and
        // StringContent on each call from the same payload string.
        using var response = await SendWithRetryAsync(
                                 () => CreateAuthorizedRequest(
                                     HttpMethod.Post,
                                     PromotionKeywordDailyStatisticsUrl,
                                     personalToken,
                                     new StringContent(payload, Encoding.UTF8, "application/json")),
                                 cancellationToken: cancellationToken);
        await EnsureSuccessAsync(response, "дневной статистики поисковых кластеров", cancellationToken);

        // The stream is disposed in the finally block even if deserialisation throws or is
        // cancelled.
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        try
        {
            // A literal JSON null body falls back to an empty response object instead of failing.
            var result = await JsonSerializer.DeserializeAsync<PromotionKeywordDailyStatisticsResponseDto>(stream, _jsonOptions, cancellationToken)
                         ?? new PromotionKeywordDailyStatisticsResponseDto();
            // Each campaign-product item is flattened into one record per daily stat entry.
            // Entries that the converter rejects come back as null and are filtered out here.
            return result.Items.SelectMany(item => item.DailyStats
                                                      .Select(day => ToKeywordDailyStatistic(item, day)))
                         .Where(item => item is not null)
                         .Cast<PromotionKeywordDailyStatistic>()
                         .ToArray();
        }
        finally
        {
            if (stream is not null)
                await stream.DisposeAsync();
        }
    }

    private static PromotionKeywordDailyStatistic? ToKeywordDailyStatistic(
        PromotionKeywordDailyStatisticsItemDto item,
        PromotionKeywordDailyStatDto day)
    {
        // A day is skipped if its date is not exactly yyyy-MM-dd or its normalised query is blank,
        // so one malformed entry does not fail the whole batch.
        if (!DateOnly.TryParseExact(day.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            || string.IsNullOrWhiteSpace(day.Stat.NormQuery))
        {
            return null;
        }

        // Atbs is stored as Baskets. For the derived Cpc, with Cpc 0, Spend 150 and Clicks 3, the
        // value is 150 / 3 = 50. With zero clicks it is 0, which avoids dividing by zero.
        return new PromotionKeywordDailyStatistic
        {
            Date = date,
            Statistic = new PromotionKeywordStatistic
            {
                CampaignId = item.AdvertId,
                NmId = item.NmId,
                Query = day.Stat.NormQuery.Trim(),
                Views = day.Stat.Views,
                Clicks = day.Stat.Clicks,
                Baskets = day.Stat.Atbs,
                Orders = day.Stat.Orders,
                AveragePosition = day.Stat.AveragePosition,
                Cpm = day.Stat.Cpm,

                // WB может не вернуть отдельную цену клика; тогда считаем её как все списания / клики.
                Cpc = day.Stat.Cpc > 0 ? day.Stat.Cpc
                    : day.Stat.Clicks > 0 ? day.Stat.Spend / day.Stat.Clicks
                    : 0m,
                Spend = day.Stat.Spend,
            },
        };
    }

    /// <summary>
    /// Добавляет поисковые кластеры в минус-фразы конкретной кампании и товара.
    /// Метод выполняет одну POST-операцию со списком запросов, а не перебирает кластеры по одному.
    /// </summary>
    public async Task SetPromotionMinusQueriesAsync(
        string personalToken,
        long campaignId,
        long nmId,
        IReadOnlyCollection<string> queries,
        CancellationToken cancellationToken)
    {
        // Both ids must be positive, and the check runs before any request is built.
        ValidateToken(personalToken);
        if (campaignId <= 0)
            throw new ArgumentOutOfRangeException(nameof(campaignId));
        if (nmId <= 0)
            throw new ArgumentOutOfRangeException(nameof(nmId));

        // Phrases are trimmed, blanks removed, and duplicates collapsed case-insensitively under
        // the current culture, then capped at 100. Unlike the statistics call, an empty list is
        // still posted.
        var normalizedQueries = queries
                                .Select(query => query.Trim())
                                .Where(query => query.Length > 0)
                                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                                .Take(100)
                                .ToArray();
        // One body carries a single campaign-product pair with all of its phrases.
        var payload = JsonSerializer.Serialize(new PromotionKeywordMinusRequestDto
        {
            AdvertId = campaignId,
            NmId = nmId,
            NormQueries = normalizedQueries,
        }, _jsonOptions);
        using var response = await SendWithRetryAsync(
                                 () => CreateAuthorizedRequest(
                                     HttpMethod.Post,
                                     PromotionKeywordMinusUrl,
                                     personalToken,
                                     new StringContent(payload, Encoding.UTF8, "application/json")),
                                 cancellationToken: cancellationToken);
        await EnsureSuccessAsync(response, "исключения неэффективных ключевых фраз", cancellationToken);
    }

    /// <summary>
    /// The caller supplies the endpoint and the operation label, and the campaign id goes into the
    /// query string in invariant format. Failures are reported through WbPromotionActionErrors
    /// rather than the general EnsureSuccessAsync.
    /// </summary>
    private async Task ChangePromotionCampaignStatusAsync(
        string personalToken,
        long campaignId,
        string baseUrl,
        string operation,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        if (campaignId <= 0)
            throw new ArgumentOutOfRangeException(nameof(campaignId));

        using var response = await SendWithRetryAsync(
                                 () => CreateAuthorizedRequest(
                                     HttpMethod.Get,
                                     $"{baseUrl}?id={campaignId.ToString(CultureInfo.InvariantCulture)}",
                                     personalToken),
                                 cancellationToken: cancellationToken);
        await WbPromotionActionErrors.EnsureSuccessAsync(response, operation, cancellationToken);
    }

    /// <summary>
    /// Trims and lowercases invariantly, then returns the canonical form, so " CPM " becomes "cpm".
    /// Any other value throws ArgumentException.
    /// </summary>
    private static string NormalizePaymentType(string value)
        => value.Trim().ToLowerInvariant() switch
        {
            "cpm" => "cpm",
            "cpc" => "cpc",
            _ => throw new ArgumentException("Тип оплаты должен быть CPM или CPC."),
        };

    /// <summary>
    /// Same pattern as the payment type: input is trimmed and case-folded, and only manual or
    /// unified is accepted.
    /// </summary>
    private static string NormalizeBidType(string value)
        => value.Trim().ToLowerInvariant() switch
        {
            "manual" => "manual",
            "unified" => "unified",
            _ => throw new ArgumentException("Тип ставки должен быть ручным или единым."),
        };

    /// <summary>
    /// Accepts only the plural "recommendations" besides "search". The singular form throws here,
    /// unlike in the two placement normalisers below.
    /// </summary>
    private static string NormalizePlacementType(string value)
        => value.Trim().ToLowerInvariant() switch
        {
            "search" => "search",
            "recommendations" => "recommendations",
            _ => throw new ArgumentException("Неизвестное место размещения рекламы."),
        };

    /// <summary>
    /// A placement is included when any product bid for it is above zero kopecks, with
    /// recommendations spelled in the singular. If no bid is positive, both placements are returned
    /// rather than an empty array.
    /// </summary>
    private static string[] GetMinimumBidPlacements(PromotionCampaign campaign)
    {
        var placements = new List<string>(2);
        if (campaign.ProductBids.Any(x => x.SearchBidKopecks > 0))
            placements.Add("search");
        if (campaign.ProductBids.Any(x => x.RecommendationsBidKopecks > 0))
            placements.Add("recommendation");

        return placements.Count == 0 ? ["search", "recommendation"] : placements.ToArray();
    }

    /// <summary>
    /// Singular and plural both map to "recommendations". An unknown value throws WbApiException,
    /// because per its message it comes from WB's reply.
    /// </summary>
    private static string NormalizeMinimumBidPlacement(string value)
        => value.Trim().ToLowerInvariant() switch
        {
            "search" => "search",
            "recommendation" or "recommendations" => "recommendations",
            "combined" => "combined",
            _ => throw new WbApiException($"WB вернул неизвестное место размещения «{value}»."),
        };

    /// <summary>
    /// Same mapping as above, but unknown input raises ArgumentException because it is treated as
    /// caller input.
    /// </summary>
    private static string NormalizeUpdateBidPlacement(string value)
        => value.Trim().ToLowerInvariant() switch
        {
            "search" => "search",
            "recommendation" or "recommendations" => "recommendations",
            "combined" => "combined",
            _ => throw new ArgumentException($"Неизвестное место размещения «{value}»."),
        };

    /// <summary>
    /// Tries two shapes in order. First it tries a bare or quoted number, so 123 and "123" both
    /// give 123. Otherwise it tries a JSON object searched for advertId, advert_id, then id.
    /// </summary>
    private static bool TryReadCampaignId(string json, out long campaignId)
    {
        campaignId = 0;
        // long.TryParse resets campaignId to 0 on failure, and a non-positive parse falls through
        // to the JSON attempt.
        if (long.TryParse(json.Trim().Trim('"'), out campaignId) && campaignId > 0)
            return true;

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            // A name that is present but holds no positive number does not stop the search. The
            // next name is tried, and the first positive value wins.
            foreach (var name in new[] { "advertId", "advert_id", "id" })
            {
                if (!document.RootElement.TryGetProperty(name, out var property))
                    continue;
                if (property.ValueKind == JsonValueKind.Number
                    && property.TryGetInt64(out campaignId) && campaignId > 0)
                    return true;
                if (property.ValueKind == JsonValueKind.String
                    && long.TryParse(property.GetString(), out campaignId) && campaignId > 0)
                    return true;
            }
        }
        catch (JsonException)
        {
            // Text that is neither a number nor valid JSON yields false instead of an exception.
            return false;
        }

        return false;
    }

    private static void ValidatePromotionPeriod(DateOnly dateFrom, DateOnly dateTo)
    {
        if (dateFrom > dateTo)
            throw new ArgumentException("Дата начала не может быть позже даты окончания.");
        // The bound is inclusive up to 31 days: a difference of 30 passes. This is one day wider
        // than the cluster statistics limit above.
        if (dateTo.DayNumber - dateFrom.DayNumber > 30)
            throw new ArgumentException("Статистика WB Продвижения доступна максимум за 31 календарный день.");
    }
}
