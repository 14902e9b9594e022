/*
 * Wraps the HTTP calls for advertising campaign settings and supply lookups on a shared client,
 * each validating the token, building a payload and sending it via SendWithRetryAsync. Each call
 * then checks the status with an EnsureSuccessAsync helper and maps the response DTOs into domain
 * objects. Inputs are filtered to positive ids and deduplicated before sending, and batch or item
 * caps are applied, so oversized inputs are split into several requests or silently truncated
 * depending on the method. Supplies are read page by page using a server cursor until the server
 * stops returning a new one.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using SelmeBex.Domain.Promotion;
using SelmeBex.Domain.Supplies;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    /// <summary>
    /// Tries a plain date first; if that fails (for example, because the text also carries a time),
    /// it parses a full timestamp, treating strings without an offset as UTC. It then keeps the
    /// calendar date in that timestamp's own offset, so the time of day never shifts the day.
    /// Unparseable text yields default(DateOnly) rather than throwing.
    /// </summary>
    private static DateOnly ParsePromotionDate(string value)
    {
        if (DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return date;
        }

        return DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var timestamp
        )
            ? DateOnly.FromDateTime(timestamp.Date)
            : default;
    }

    /// <summary>
    /// Single-campaign wrapper over the batched budget call; the id is checked here because the
    /// batched method silently drops non-positive ids instead of throwing.
    /// </summary>
    public async Task<PromotionCampaignBudget> GetPromotionCampaignBudgetAsync(
        string personalToken,
        long campaignId,
        CancellationToken cancellationToken)
    {
        if (campaignId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(campaignId));
        }

        var budgets = await GetPromotionCampaignBudgetsAsync(
            personalToken,
            [campaignId],
            cancellationToken
        );
        // A campaign the server did not return gets an empty budget object instead of an
        // exception, so callers cannot tell "missing" from "zero" by the type alone.
        return budgets.TryGetValue(campaignId, out var budget)
            ? budget
            : new PromotionCampaignBudget();
    }

    /// <summary>
    /// Returns budgets keyed by campaign id; an empty or all-invalid id list sends no request and
    /// returns an empty dictionary.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, PromotionCampaignBudget>> GetPromotionCampaignBudgetsAsync(
        string personalToken,
        IReadOnlyCollection<long> campaignIds,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        ArgumentNullException.ThrowIfNull(campaignIds);
        // Non-positive ids are dropped and duplicates removed before batching, so the same
        // campaign is never requested twice across batches.
        var ids = campaignIds
            .Where(id => id > 0)
            .Distinct()
            .ToArray();
        var result = new Dictionary<long, PromotionCampaignBudget>(ids.Length);
        // Sends one POST per chunk of PromotionBudgetBatchSize ids, one after another,
        // accumulating every chunk's answers into the same dictionary.
        foreach (var batch in ids.Chunk(PromotionBudgetBatchSize))
        {
            var payload = JsonSerializer.Serialize(
                new PromotionCampaignBudgetsRequestDto
                {
                    AdvertIds = batch
                },
                _jsonOptions
            );
            // The payload string is built once, but the factory creates a new request and content
            // each time it is invoked, because an HttpRequestMessage can only be sent once.
            using var response = await SendWithRetryAsync(
                () => CreateAuthorizedRequest(
                    HttpMethod.Post,
                    PromotionCampaignBudgetsUrl,
                    personalToken,
                    new StringContent(payload, Encoding.UTF8, "application/json")
                ),
                null,
                cancellationToken
            );
            // Budget errors go through WbPromotionActionErrors rather than the EnsureSuccessAsync
            // used by the other calls in this class.
            await WbPromotionActionErrors.EnsureSuccessAsync(
                response,
                "бюджета рекламной кампании",
                cancellationToken
            );

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var dto = await JsonSerializer.DeserializeAsync<PromotionCampaignBudgetsResponseDto>(
                stream,
                _jsonOptions,
                cancellationToken
            );
            // A null body or null advert list yields no entries; null items and non-positive ids
            // are skipped, and a repeated id overwrites the earlier value.
            foreach (var item in dto?.Adverts ?? Array.Empty<PromotionCampaignBudgetItemDto>())
            {
                if (item is not null && item.AdvertId > 0)
                {
                    // Negative totals are clamped to zero, and a blank currency defaults to RUB.
                    result[item.AdvertId] = new PromotionCampaignBudget
                    {
                        TotalRubles = Math.Max(0m, item.TotalRubles),
                        Currency = string.IsNullOrWhiteSpace(item.Currency)
                            ? "RUB"
                            : item.Currency!
                    };
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Fetches the minus-phrase lists for up to 100 products of one campaign; an invalid campaign
    /// id or no valid product ids returns an empty list without calling the server.
    /// </summary>
    public async Task<IReadOnlyList<PromotionMinusQueryList>> GetPromotionMinusQueriesAsync(
        string personalToken,
        long campaignId,
        IReadOnlyCollection<long> nmIds,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        var items = BuildSnakeCaseItems(campaignId, nmIds);
        if (items.Length == 0)
        {
            return Array.Empty<PromotionMinusQueryList>();
        }

        var payload = JsonSerializer.Serialize(
            new PromotionSnakeCaseItemsRequestDto { Items = items },
            _jsonOptions
        );
        var url = PromotionMinusQueriesListUrl;
        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                HttpMethod.Post,
                url,
                personalToken,
                new StringContent(payload, Encoding.UTF8, "application/json")
            ),
            null,
            cancellationToken
        );
        await EnsureSuccessAsync(response, "списка минус-фраз кампании", cancellationToken);

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var dto = await JsonSerializer.DeserializeAsync<PromotionMinusQueryListResponseDto>(
            stream,
            _jsonOptions,
            cancellationToken
        ) ?? new PromotionMinusQueryListResponseDto();
        // Keeps only rows with positive campaign and product ids, then trims phrases, drops blank
        // ones and removes case-insensitive duplicates under the current culture, keeping the
        // first spelling seen.
        return dto.Items
            .Where(item => item.CampaignId > 0 && item.NmId > 0)
            .Select(item => new PromotionMinusQueryList
            {
                CampaignId = item.CampaignId,
                NmId = item.NmId,
                Queries = item.Queries
                    .Where(query => !string.IsNullOrWhiteSpace(query))
                    .Select(query => query.Trim())
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .ToArray()
            })
            .ToArray();
    }


    /// <summary>
    /// Same shape as the minus-phrase call, but uses the camel-case item DTO and returns active and
    /// excluded cluster queries separately.
    /// </summary>
    public async Task<IReadOnlyList<PromotionClusterQueryList>> GetPromotionClusterQueryListsAsync(
        string personalToken,
        long campaignId,
        IReadOnlyCollection<long> nmIds,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        // At most 100 distinct positive product ids are sent; any beyond that are dropped without
        // notice.
        var items = nmIds
            .Where(nmId => nmId > 0)
            .Distinct()
            .Take(100)
            .Select(nmId => new PromotionCamelCaseItemDto
            {
                CampaignId = campaignId,
                NmId = nmId
            })
            .ToArray();
        // The campaign id is checked only after the items are built, so an invalid id still
        // returns an empty list without a request.
        if (campaignId <= 0 || items.Length == 0)
        {
            return Array.Empty<PromotionClusterQueryList>();
        }

        var payload = JsonSerializer.Serialize(
            new PromotionCamelCaseItemsRequestDto { Items = items },
            _jsonOptions
        );
        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                HttpMethod.Post,
                PromotionClusterQueryListUrl,
                personalToken,
                new StringContent(payload, Encoding.UTF8, "application/json")
            ),
            null,
            cancellationToken
        );
        await EnsureSuccessAsync(response, "активных и исключённых поисковых кластеров", cancellationToken);

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var dto = await JsonSerializer.DeserializeAsync<PromotionClusterQueryListResponseDto>(
            stream,
            _jsonOptions,
            cancellationToken
        ) ?? new PromotionClusterQueryListResponseDto();
        // Each query list is passed through NormalizeQueries, which also turns a missing list into
        // an empty one.
        return dto.Items
            .Where(item => item.CampaignId > 0 && item.NmId > 0)
            .Select(item => new PromotionClusterQueryList
            {
                CampaignId = item.CampaignId,
                NmId = item.NmId,
                ActiveQueries = NormalizeQueries(item.Queries.Active),
                ExcludedQueries = NormalizeQueries(item.Queries.Excluded)
            })
            .ToArray();
    }

    /// <summary>
    /// Builds the snake-case request items for the minus-phrase call. It returns an empty array for
    /// a non-positive campaign id; otherwise it takes at most 100 distinct positive product ids, in
    /// input order.
    /// </summary>
    private static PromotionSnakeCaseItemDto[] BuildSnakeCaseItems(
        long campaignId,
        IReadOnlyCollection<long> nmIds)
    {
        return campaignId <= 0
            ? Array.Empty<PromotionSnakeCaseItemDto>()
            : nmIds
                .Where(nmId => nmId > 0)
                .Distinct()
                .Take(100)
                .Select(nmId => new PromotionSnakeCaseItemDto
                {
                    CampaignId = campaignId,
                    NmId = nmId
                })
                .ToArray();
    }

    /// <summary>
    /// A null source counts as empty. For example, a list holding "Shoes", " shoes " and an empty
    /// string becomes just "Shoes", because the trimmed duplicate matches ignoring case.
    /// </summary>
    private static IReadOnlyCollection<string> NormalizeQueries(IReadOnlyCollection<string>? source)
    {
        return (source ?? Array.Empty<string>())
            .Where(query => !string.IsNullOrWhiteSpace(query))
            .Select(query => query.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns daily-limit data keyed by campaign id, requesting the ids in GET batches of 100
    /// passed as a comma-separated query parameter.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, WbPromotionDailyLimit>> GetPromotionDailyLimitsAsync(
        string personalToken,
        IReadOnlyCollection<long> campaignIds,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        ArgumentNullException.ThrowIfNull(campaignIds);
        var ids = campaignIds.Where(id => id > 0).Distinct().ToArray();
        var result = new Dictionary<long, WbPromotionDailyLimit>();
        // The index distinguishes the first batch so that the pause is skipped before it. For
        // example, 250 ids give batches of 100, 100 and 50, with two 12-second waits between them.
        foreach (var (batch, index) in ids.Chunk(100).Select((batch, index) => (batch, index)))
        {
            if (index > 0)
            {
                // The delay honours the cancellation token, so cancelling during a wait ends the
                // method with an OperationCanceledException.
                await Task.Delay(TimeSpan.FromSeconds(12), cancellationToken);
            }

            // Ids are formatted with the invariant culture so the query string never picks up
            // locale-specific digits or separators.
            var query = string.Join(",", batch.Select(id => id.ToString(CultureInfo.InvariantCulture)));
            using var response = await SendWithRetryAsync(() => CreateAuthorizedRequest(HttpMethod.Get,
                "https://advert-api.wildberries.ru/api/advert/v0/daily-limits?advertIds=" + query, personalToken), null, cancellationToken);
            await EnsureSuccessAsync(response, "дневных лимитов кампаний", cancellationToken);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var dto = await JsonSerializer.DeserializeAsync<DailyLimitsResponseDto>(stream, _jsonOptions, cancellationToken);
            foreach (var item in dto?.Adverts ?? Array.Empty<DailyLimitDto>())
            {
                if (item.AdvertId > 0)
                {
                    // A null currency becomes an empty string, and a later entry for the same
                    // advert id replaces an earlier one.
                    result[item.AdvertId] = new WbPromotionDailyLimit(item.AdvertId, item.Enabled,
                        item.DailyLimit, item.SpentToday, item.Currency ?? "",
                        item.CarryOverEnabled, item.Valid, item.RequiredLimit);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The name is trimmed before validation, so the 1 to 100 character limit applies to the
    /// trimmed text, and whitespace-only names are rejected.
    /// </summary>
    public async Task RenamePromotionCampaignAsync(
        string personalToken,
        long campaignId,
        string name,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        name = name.Trim();
        if (campaignId <= 0 || name.Length is < 1 or > 100)
        {
            throw new ArgumentException("ID кампании и название до 100 символов обязательны.");
        }

        var payload = JsonSerializer.Serialize(
            new RenamePromotionCampaignDto
            {
                CampaignId = campaignId,
                Name = name
            },
            _jsonOptions
        );
        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                HttpMethod.Post,
                RenamePromotionCampaignUrl,
                personalToken,
                new StringContent(payload, Encoding.UTF8, "application/json")
            ),
            null,
            cancellationToken
        );
        await EnsureSuccessAsync(response, "переименовании кампании", cancellationToken);
    }

    /// <summary>
    /// Sends one PUT for all placement changes; an update with neither search nor recommendations
    /// enabled is ignored, so this call cannot turn both placements off.
    /// </summary>
    public async Task UpdatePromotionPlacementsAsync(
        string personalToken,
        IReadOnlyCollection<PromotionCampaignPlacementUpdate> updates,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        // When a campaign appears several times, only its last update in input order is kept. The
        // result is capped at PromotionBudgetBatchSize campaigns and any extra updates are
        // discarded.
        var items = updates
            .Where(update => update.CampaignId > 0 && (update.Search || update.Recommendations))
            .GroupBy(update => update.CampaignId)
            .Select(group => group.Last())
            .Take(PromotionBudgetBatchSize)
            .Select(update => new PromotionPlacementUpdateDto
            {
                CampaignId = update.CampaignId,
                Placements = new PromotionPlacementsDto
                {
                    Search = update.Search,
                    Recommendations = update.Recommendations
                }
            })
            .ToArray();
        // No request is made when nothing survives the filtering.
        if (items.Length == 0)
        {
            return;
        }

        var payload = JsonSerializer.Serialize(
            new PromotionPlacementsRequestDto { Placements = items },
            _jsonOptions
        );
        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                HttpMethod.Put,
                PromotionPlacementsUrl,
                personalToken,
                new StringContent(payload, Encoding.UTF8, "application/json")
            ),
            null,
            cancellationToken
        );
        await EnsureSuccessAsync(response, "изменении мест размещения кампаний", cancellationToken);
    }

    /// <summary>
    /// Adds and removes products of one campaign in a single PATCH. The campaign id travels in the
    /// query string and the two id lists in the body.
    /// </summary>
    public async Task UpdatePromotionProductsAsync(
        string personalToken,
        PromotionCampaignProductUpdate update,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        ArgumentNullException.ThrowIfNull(update);
        if (update.CampaignId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(update.CampaignId));
        }

        // Each list is filtered to distinct positive ids and capped at PromotionBudgetBatchSize
        // independently; empty lists are still sent as empty arrays.
        var payload = JsonSerializer.Serialize(
            new PromotionProductsUpdateDto
            {
                AddNmIds = update.AddNmIds
                    .Where(nmId => nmId > 0)
                    .Distinct()
                    .Take(PromotionBudgetBatchSize)
                    .ToArray(),
                DeleteNmIds = update.DeleteNmIds
                    .Where(nmId => nmId > 0)
                    .Distinct()
                    .Take(PromotionBudgetBatchSize)
                    .ToArray()
            },
            _jsonOptions
        );
        var url = "https://advert-api.wildberries.ru/adv/v0/auction/nms?id=" +
                  update.CampaignId.ToString(CultureInfo.InvariantCulture);
        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                HttpMethod.Patch,
                url,
                personalToken,
                new StringContent(payload, Encoding.UTF8, "application/json")
            ),
            null,
            cancellationToken
        );
        await EnsureSuccessAsync(response, "изменении товаров кампании", cancellationToken);
    }

    /// <summary>
    /// Thin wrapper that only supplies the stop endpoint and the error context to the shared
    /// status-change routine.
    /// </summary>
    public Task StopPromotionCampaignAsync(
        string personalToken,
        long campaignId,
        CancellationToken cancellationToken)
    {
        return ChangePromotionCampaignStatusAsync(
            personalToken,
            campaignId,
            StopPromotionCampaignUrl,
            "завершении рекламной кампании",
            cancellationToken
        );
    }

    /// <summary>
    /// Collects supplies with the accepted status whose fact date lies in the inclusive range,
    /// following the server's cursor until it ends or repeats.
    /// </summary>
    public async Task<IReadOnlyList<AcceptedSupply>> GetAcceptedSuppliesAsync(
        string personalToken,
        DateOnly dateFrom,
        DateOnly dateTo,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        if (dateFrom > dateTo)
        {
            throw new ArgumentException("Начало периода поставок не может быть позже конца.");
        }

        // The page size goes both into the query string and into the body, as does the cursor.
        const int limit = 1_000;
        const int acceptedStatus = 5;
        var result = new List<AcceptedSupply>();
        var seen = new HashSet<long>();
        // The cursor set starts with 0, the first-page value, so a server that points back to any
        // earlier cursor ends the loop instead of repeating pages forever.
        var visitedCursors = new HashSet<long> { 0 };
        var next = 0L;

        while (true)
        {
            // The anonymous payload is serialized without _jsonOptions, so its property names go
            // out exactly as written here in lower case.
            var payload = JsonSerializer.Serialize(
                new
                {
                    limit,
                    next,
                    statuses = new[] { acceptedStatus },
                    dates = new[]
                    {
                        new
                        {
                            from = dateFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            till = dateTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            type = "factDate"
                        }
                    }
                }
            );
            var url = $"{SuppliesBaseUrl}?limit={limit}&next={next}";
            using var response = await SendWithRetryAsync(
                () => CreateAuthorizedRequest(
                    HttpMethod.Post,
                    url,
                    personalToken,
                    new StringContent(payload, Encoding.UTF8, "application/json")
                ),
                progress,
                cancellationToken
            );
            await EnsureSuccessAsync(response, "списка поставок", cancellationToken);
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            var page = ParseSupplyPage(json);
            foreach (var item in page.Supplies)
            {
                // Supplies without an id are skipped, and the seen set keeps a supply that shows
                // up on two pages from being added twice.
                if (item.SupplyId is { } id && seen.Add(id))
                {
                    result.Add(new AcceptedSupply
                    {
                        SupplyId = id,
                        CreateDate = ParseSupplyDate(item.CreateDate),
                        FactDate = ParseSupplyDate(item.FactDate)
                    });
                }
            }

            // Progress is reported after every page with the running total, not the page size.
            progress?.Report($"Поставки WB: получено {result.Count:N0}…");
            // Stops when the page says it is not paginated, returns a zero cursor, or returns a
            // cursor already used; otherwise the next iteration requests the page at the new
            // cursor.
            if (!page.Paginated || page.Next == 0 || !visitedCursors.Add(page.Next))
            {
                return result;
            }

            next = page.Next;
        }
    }

    /// <summary>
    /// Loads one supply by id; the returned SupplyId is the argument, not a value read from the
    /// response.
    /// </summary>
    public async Task<AcceptedSupply> GetSupplyDetailsAsync(
        string personalToken,
        long supplyId,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(HttpMethod.Get, $"{SuppliesBaseUrl}/{supplyId}", personalToken),
            progress,
            cancellationToken
        );
        await EnsureSuccessAsync(response, "карточки поставки", cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var dto = await JsonSerializer.DeserializeAsync<SupplyDetailDto>(
            stream,
            _jsonOptions,
            cancellationToken
        );
        // A null body leaves the dates to ParseSupplyDate's null handling and the quantity at
        // zero; the actual warehouse name is preferred over WarehouseName when FirstNotEmptyText
        // accepts it.
        return new AcceptedSupply
        {
            SupplyId = supplyId,
            CreateDate = ParseSupplyDate(dto?.CreateDate),
            FactDate = ParseSupplyDate(dto?.FactDate),
            WarehouseName = FirstNotEmptyText(dto?.ActualWarehouseName, dto?.WarehouseName),
            AcceptedQuantity = dto?.AcceptedQuantity ?? 0
        };
    }
}
