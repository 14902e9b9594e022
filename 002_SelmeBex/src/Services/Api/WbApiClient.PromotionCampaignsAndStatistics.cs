/*
 * Wraps calls to the WB advertising API: it lists product cards for chosen subjects, creates,
 * lists, starts and pauses campaigns, and reads expense history, campaign statistics and keyword
 * statistics. Each call validates the token and passes SendWithRetryAsync a factory lambda rather
 * than a ready request, because an HttpRequestMessage cannot be sent twice. Each then checks the
 * status with EnsureSuccessAsync, deserializes with the shared _jsonOptions and maps the DTOs into
 * domain objects. The range methods cut a long period with PromotionHistoryPeriodSplitter and call
 * the single-period methods one after another, pausing between calls.
 */
using System.Linq;
using System.Net;
using SelmeBex.Domain;
using SelmeBex.Domain.Promotion;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    /// <summary>
    /// Returns one product per positive NmId for the given subjects, sorted by title
    /// (case-insensitive, current culture) and then by NmId.
    /// </summary>
    public async Task<IReadOnlyList<PromotionProduct>> GetPromotionProductsAsync(
        string personalToken,
        IReadOnlyCollection<int> subjectIds,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);

        // Drops non-positive and repeated ids, so [5, 0, 5, 7] becomes [5, 7]; if nothing is left,
        // the method throws before any request is sent.
        var subjects = subjectIds.Where(x => x > 0).Distinct().ToArray();
        if (subjects.Length == 0)
        {
            throw new ArgumentException("Выберите хотя бы один предмет товаров.", nameof(subjectIds));
        }

        // The JSON is built once, outside the factory, but a new StringContent wraps it each time
        // the factory builds a request.
        var payload = JsonSerializer.Serialize(subjects, _jsonOptions);
        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                HttpMethod.Post,
                PromotionProductsUrl,
                personalToken,
                new StringContent(payload, System.Text.Encoding.UTF8, "application/json")),
            cancellationToken: cancellationToken);

        await EnsureSuccessAsync(response, "карточек для рекламной кампании", cancellationToken);

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // A JSON null body becomes an empty list rather than a null reference.
        var rows = await JsonSerializer.DeserializeAsync<List<PromotionProductDto>>(stream, _jsonOptions, cancellationToken)
                   ?? [];

        // GroupBy keeps the first row for each NmId in response order. A blank title is replaced,
        // so NmId 12 with title "  " becomes "Товар 12".
        return rows
            .Where(x => x.NmId > 0)
            .GroupBy(x => x.NmId)
            .Select(x => x.First())
            .Select(x => new PromotionProduct
            {
                NmId = x.NmId,
                Title = string.IsNullOrWhiteSpace(x.Title) ? $"Товар {x.NmId}" : x.Title.Trim(),
                SubjectId = x.SubjectId
            })
            .OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.NmId)
            .ToArray();
    }

    /// <summary>
    /// Validates and normalizes the request, posts it, and returns the campaign id that
    /// TryReadCampaignId parses from the raw response body.
    /// </summary>
    public async Task<long> CreatePromotionCampaignAsync(
        string personalToken,
        CreatePromotionCampaignRequest request,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        ArgumentNullException.ThrowIfNull(request);

        // The length is checked after trimming, so "  ab  " counts as 2 characters and a name of
        // only spaces fails.
        var name = request.Name.Trim();
        if (name.Length is < 1 or > 100)
        {
            throw new ArgumentException("Название кампании должно содержать от 1 до 100 символов.", nameof(request));
        }

        var nmIds = request.NmIds.Where(x => x > 0).Distinct().ToArray();
        // The upper bound is PromotionBudgetBatchSize, the same limit that batches the statistics
        // and keyword requests below. It is checked after removing duplicates, so repeated ids do
        // not count twice.
        if (nmIds.Length is < 1 or > PromotionBudgetBatchSize)
        {
            throw new ArgumentException("Выберите от 1 до 50 товаров для рекламной кампании.", nameof(request));
        }

        var paymentType = NormalizePaymentType(request.PaymentType);
        var bidType = NormalizeBidType(request.BidType);
        // Stays null unless the bid type is manual, so the DTO carries no placements for other bid
        // types.
        string[]? placementTypes = null;
        // Compares against the output of NormalizeBidType, so that output must use exactly the
        // lowercase "manual".
        if (bidType == "manual")
        {
            // Each placement is normalized first and duplicates are removed afterwards with
            // ordinal comparison. Only an empty result is an error, and only for manual bids.
            placementTypes = request.PlacementTypes
                .Select(NormalizePlacementType)
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            if (placementTypes.Length == 0)
            {
                throw new ArgumentException("Для ручной ставки выберите поиск и/или рекомендации.", nameof(request));
            }
        }

        var dto = new CreatePromotionCampaignDto
        {
            Name = name,
            NmIds = nmIds,
            BidType = bidType,
            PaymentType = paymentType,
            PlacementTypes = placementTypes
        };

        var payload = JsonSerializer.Serialize(dto, _jsonOptions);

        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                HttpMethod.Post,
                CreatePromotionCampaignUrl,
                personalToken,
                new StringContent(payload, System.Text.Encoding.UTF8, "application/json")),
            cancellationToken: cancellationToken);

        await EnsureSuccessAsync(response, "создании рекламной кампании", cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // A response that passed EnsureSuccessAsync but has no readable id still throws, even
        // though the campaign may already exist on WB.
        if (!TryReadCampaignId(body, out var campaignId))
        {
            throw new WbApiException("WB создал кампанию, но не вернул её идентификатор.");
        }

        return campaignId;
    }

    /// <summary>
    /// Requests only adverts with the status codes listed in the query string and maps each one
    /// with a positive id into a PromotionCampaign.
    /// </summary>
    public async Task<IReadOnlyList<PromotionCampaign>> GetPromotionCampaignsAsync(
        string personalToken,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);

        const string adsListUrl =
            "https://advert-api.wildberries.ru/api/advert/v2/adverts?statuses=4,7,9,11";

        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(HttpMethod.Get, adsListUrl, personalToken),
            cancellationToken: cancellationToken);

        await EnsureSuccessAsync(response, "списка рекламных кампаний", cancellationToken);

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var payload = await JsonSerializer.DeserializeAsync<PromotionCampaignsResponseDto>(
                          stream,
                          _jsonOptions,
                          cancellationToken)
                      ?? new PromotionCampaignsResponseDto();

        // Missing strings become "", and bid and payment types are trimmed and lowercased with the
        // invariant culture. The placement flags and timestamps stay null when settings or
        // timestamps are absent. NmIds keeps distinct positive ids, and ProductBids keeps the
        // first bid entry for each NmId.
        return (payload.Adverts ?? [])
            .Where(x => x.Id > 0)
            .Select(x => new PromotionCampaign
            {
                Id = x.Id,
                Name = x.Settings?.Name?.Trim() ?? "",
                SearchPlacementEnabled = x.Settings?.Placements?.Search,
                RecommendationsPlacementEnabled = x.Settings?.Placements?.Recommendations,
                BidType = x.BidType?.Trim().ToLowerInvariant() ?? "",
                PaymentType = x.Settings?.PaymentType?.Trim().ToLowerInvariant() ?? "",
                Status = x.Status,
                CreatedAt = x.Timestamps?.Created,
                UpdatedAt = x.Timestamps?.Updated,
                StartedAt = x.Timestamps?.Started,
                NmIds = (x.NmSettings ?? [])
                    .Where(nm => nm.NmId > 0)
                    .Select(nm => nm.NmId)
                    .Distinct()
                    .ToArray(),
                ProductBids = (x.NmSettings ?? [])
                    .Where(nm => nm.NmId > 0)
                    .GroupBy(nm => nm.NmId)
                    .Select(group => group.First())
                    .Select(nm => new PromotionCampaignProductBid
                    {
                        NmId = nm.NmId,
                        SearchBidKopecks = nm.BidsKopecks.Search,
                        RecommendationsBidKopecks = nm.BidsKopecks.Recommendations
                    })
                    .ToArray()
            })
            .ToArray();
    }

    /// <summary>
    /// Fetches expenses for one period, which ValidatePromotionPeriod checks before the token.
    /// </summary>
    public async Task<IReadOnlyList<PromotionExpense>> GetPromotionExpensesAsync(
        string personalToken,
        DateOnly dateFrom,
        DateOnly dateTo,
        CancellationToken cancellationToken)
    {
        ValidatePromotionPeriod(dateFrom, dateTo);
        ValidateToken(personalToken);

        var url = $"{PromotionExpensesUrl}?from={dateFrom:yyyy-MM-dd}&to={dateTo:yyyy-MM-dd}";
        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(HttpMethod.Get, url, personalToken),
            cancellationToken: cancellationToken);

        // A 204 response means there are no expenses, so it returns empty before
        // EnsureSuccessAsync runs and without reading a body.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return [];
        }

        await EnsureSuccessAsync(response, "истории рекламных расходов", cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var rows = await JsonSerializer.DeserializeAsync<List<PromotionExpenseDto>>(stream, _jsonOptions, cancellationToken) ?? [];
        // Rows without UpdatedAt are dropped. The date comes from the offset's own clock time, so
        // 23:30 at +03:00 gives that calendar day, not the UTC or local one.
        return rows.Where(x => x.UpdatedAt is not null).Select(x => new PromotionExpense
        {
            Date = DateOnly.FromDateTime(x.UpdatedAt!.Value.DateTime),
            AdvertId = x.AdvertId,
            PaymentType = x.PaymentType?.Trim() ?? "",
            Amount = x.Amount
        }).ToArray();
    }

    /// <summary>
    /// WB ограничивает период истории расходов 31 днём, поэтому длинный диапазон
    /// загружается по периодам, а между запросами выдерживается короткая пауза.
    /// </summary>
    public async Task<IReadOnlyList<PromotionExpense>> GetPromotionExpensesRangeAsync(
        string personalToken,
        DateOnly dateFrom,
        DateOnly dateTo,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Only the token is checked here; each period is validated by the single-period call.
        // Results are concatenated in period order.
        ValidateToken(personalToken);

        var periods = PromotionHistoryPeriodSplitter.Split(dateFrom, dateTo, PromotionHistoryPeriodSplitter.WbMaximumDaysPerRequest);
        var result = new List<PromotionExpense>();

        for (var index = 0; index < periods.Count; index++)
        {
            var (periodFrom, periodTo) = periods[index];
            progress?.Report($"Расходы рекламы WB: период {index + 1:N0} из {periods.Count:N0} · {periodFrom:dd.MM.yyyy}–{periodTo:dd.MM.yyyy}…");
            result.AddRange(await GetPromotionExpensesAsync(personalToken, periodFrom, periodTo, cancellationToken));

            // Pauses only between periods, so three periods cost two one-second delays. Cancelling
            // during a delay throws.
            if (index + 1 < periods.Count)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }
        }

        return result;
    }

    /// <summary>
    /// Fetches full statistics for a set of campaigns over one period, in batches of
    /// PromotionBudgetBatchSize ids. An empty id set returns an empty list without any request.
    /// </summary>
    public async Task<IReadOnlyList<PromotionCampaignStatistics>> GetPromotionStatisticsAsync(
        string personalToken,
        IReadOnlyCollection<long> campaignIds,
        DateOnly dateFrom,
        DateOnly dateTo,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ValidatePromotionPeriod(dateFrom, dateTo);
        ValidateToken(personalToken);

        var ids = campaignIds.Where(x => x > 0).Distinct().ToArray();
        if (ids.Length == 0)
        {
            return [];
        }

        var result = new List<PromotionCampaignStatistics>();
        // If the batch size were 50, then 120 ids would give batches 1–50, 51–100 and 101–120,
        // with two pauses in between.
        for (var offset = 0; offset < ids.Length; offset += PromotionBudgetBatchSize)
        {
            var batch = ids.Skip(offset).Take(PromotionBudgetBatchSize).ToArray();
            progress?.Report($"Статистика рекламы WB: кампании {offset + 1}–{offset + batch.Length} из {ids.Length}…");

            // The invariant culture keeps group separators out of the ids, and EscapeDataString
            // encodes the commas as %2C.
            var idsValue = string.Join(",", batch.Select(x => x.ToString(CultureInfo.InvariantCulture)));
            var url = $"{PromotionStatisticsUrl}?ids={Uri.EscapeDataString(idsValue)}&beginDate={dateFrom:yyyy-MM-dd}&endDate={dateTo:yyyy-MM-dd}";
            using var response = await SendWithRetryAsync(
                () => CreateAuthorizedRequest(HttpMethod.Get, url, personalToken),
                progress,
                cancellationToken);

            // Because of the short-circuit, the body is read only for a 400 response. A 400 whose
            // text says there is no statistics counts as an empty period, not an error.
            var isEmptyPeriod = response.StatusCode == HttpStatusCode.BadRequest
                && IsEmptyPromotionPeriod(await response.Content.ReadAsStringAsync(cancellationToken));
            if (!isEmptyPeriod && response.StatusCode != HttpStatusCode.NoContent)
            {
                await EnsureSuccessAsync(response, "статистики рекламных кампаний", cancellationToken);
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                var rows = await JsonSerializer.DeserializeAsync<List<PromotionFullStatDto>>(stream, _jsonOptions, cancellationToken) ?? [];
                // Null array elements are skipped before mapping.
                result.AddRange(rows.Where(row => row is not null).Select(MapPromotionStatistics));
            }
            // The 21-second wait applies only between batches inside this call, never after the
            // last batch.
            if (offset + batch.Length < ids.Length)
            {
                await Task.Delay(TimeSpan.FromSeconds(21), cancellationToken);
            }
        }

        return result;
    }


    /// <summary>
    /// True if the body contains any of the three phrases. The English ones are matched ordinally
    /// ignoring case, and the Russian one uses current-culture case-insensitive matching.
    /// </summary>
    private static bool IsEmptyPromotionPeriod(string responseBody) =>
        responseBody.Contains(
            "no statistics for this advertising period",
            StringComparison.OrdinalIgnoreCase)
        || responseBody.Contains(
            "there are no statistics",
            StringComparison.OrdinalIgnoreCase)
        || responseBody.Contains("нет статистики", StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// WB ограничивает выбор периода 31 календарным днём, поэтому длинный диапазон
    /// автоматически разбивается на последовательные запросы с паузой между ними.
    /// </summary>
    public async Task<IReadOnlyList<PromotionCampaignStatistics>> GetPromotionStatisticsRangeAsync(
        string personalToken,
        IReadOnlyCollection<long> campaignIds,
        DateOnly dateFrom,
        DateOnly dateTo,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Each period call runs every campaign batch and pauses 21 seconds between periods as
        // well. For example, two periods with three batches each give 2×2 batch pauses plus 1
        // period pause, five waits of about 105 seconds in all. Progress is reported per period
        // here and per batch inside the inner call.
        ValidateToken(personalToken);

        var periods = PromotionHistoryPeriodSplitter.Split(dateFrom, dateTo, PromotionHistoryPeriodSplitter.WbMaximumDaysPerRequest);
        var result = new List<PromotionCampaignStatistics>();

        for (var index = 0; index < periods.Count; index++)
        {
            var (periodFrom, periodTo) = periods[index];
            progress?.Report($"Статистика рекламы WB: период {index + 1:N0} из {periods.Count:N0} · {periodFrom:dd.MM.yyyy}–{periodTo:dd.MM.yyyy}…");
            result.AddRange(await GetPromotionStatisticsAsync(
                personalToken,
                campaignIds,
                periodFrom,
                periodTo,
                progress,
                cancellationToken));

            if (index + 1 < periods.Count)
            {
                await Task.Delay(TimeSpan.FromSeconds(21), cancellationToken);
            }
        }

        return result;
    }

    /// <summary>
    /// Start and pause share ChangePromotionCampaignStatusAsync and differ only in the URL and the
    /// error-context text.
    /// </summary>
    public Task PausePromotionCampaignAsync(
        string personalToken,
        long campaignId,
        CancellationToken cancellationToken)
        => ChangePromotionCampaignStatusAsync(
            personalToken,
            campaignId,
            PausePromotionCampaignUrl,
            "остановке рекламной кампании",
            cancellationToken);

    public Task StartPromotionCampaignAsync(
        string personalToken,
        long campaignId,
        CancellationToken cancellationToken)
        => ChangePromotionCampaignStatusAsync(
            personalToken,
            campaignId,
            StartPromotionCampaignUrl,
            "запуске рекламной кампании",
            cancellationToken);

    /// <summary>
    /// Fetches per-query statistics for up to PromotionBudgetBatchSize products of one campaign.
    /// </summary>
    public async Task<IReadOnlyList<PromotionKeywordStatistic>> GetPromotionKeywordStatisticsAsync(
        string personalToken,
        long campaignId,
        IReadOnlyCollection<long> nmIds,
        DateOnly dateFrom,
        DateOnly dateTo,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        if (campaignId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(campaignId));
        }

        // Both dates are inclusive, so the gap in DayNumber may be at most 29. For example, day 1
        // to day 30 is accepted, while day 1 to day 31 (gap 30) or a reversed range throws.
        if (dateFrom > dateTo || dateTo.DayNumber - dateFrom.DayNumber > 29)
        {
            throw new ArgumentException("Статистика ключевых фраз запрашивается максимум за 30 дней.");
        }

        // After deduplication, any ids beyond the batch size are dropped without an error. Every
        // item pairs an NmId with the same campaignId.
        var items = nmIds
            .Where(nmId => nmId > 0)
            .Distinct()
            .Take(PromotionBudgetBatchSize)
            .Select(nmId => new PromotionKeywordItemDto { AdvertId = campaignId, NmId = nmId })
            .ToArray();
        if (items.Length == 0)
        {
            return [];
        }

        // Dates are sent as invariant yyyy-MM-dd strings inside the JSON body, not in the URL.
        var payload = JsonSerializer.Serialize(new PromotionKeywordStatisticsRequestDto
        {
            From = dateFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            To = dateTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Items = items
        }, _jsonOptions);
        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(HttpMethod.Post, PromotionKeywordStatisticsUrl, personalToken,
                new StringContent(payload, System.Text.Encoding.UTF8, "application/json")),
            cancellationToken: cancellationToken);

        await EnsureSuccessAsync(response, "статистики ключевых фраз рекламы", cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var payloadDto = await JsonSerializer.DeserializeAsync<PromotionKeywordStatisticsResponseDto>(
            stream,
            _jsonOptions,
            cancellationToken) ?? new PromotionKeywordStatisticsResponseDto();

        // Flattens the per-product groups into one row per query. When the reported Cpc is 0 and
        // Clicks is positive, Cpc becomes Spend, or else Cost, divided by Clicks: Cost 150 with 30
        // clicks gives 5. Spend falls back to Cost and then to Cpm×Views/1000, so Cpm 200 with 500
        // views gives 100. That estimate does not feed Cpc, which stays 0 when both Spend and Cost
        // are 0. Rows whose query is empty after trimming are dropped.
        return payloadDto.Stats
            .SelectMany(group => group.Stats.Select(statistic => new PromotionKeywordStatistic
            {
                CampaignId = group.AdvertId,
                NmId = group.NmId,
                Query = statistic.NormQuery.Trim(),
                Views = statistic.Views,
                Clicks = statistic.Clicks,
                Baskets = statistic.Atbs,
                Orders = statistic.Orders,
                AveragePosition = statistic.AveragePosition,
                Cpm = statistic.Cpm,
                Cpc = statistic.Cpc > 0
                    ? statistic.Cpc
                    : statistic.Clicks > 0
                        ? (statistic.Spend > 0 ? statistic.Spend : statistic.Cost) / statistic.Clicks
                        : 0,
                Spend = statistic.Spend > 0
                    ? statistic.Spend
                    : statistic.Cost > 0
                        ? statistic.Cost
                        : statistic.Cpm * statistic.Views / 1000m
            }))
            .Where(statistic => statistic.Query.Length > 0)
            .ToArray();
    }
}
