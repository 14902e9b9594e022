/*
 * Runs bulk and single-campaign operations on Wildberries advertising campaigns through an API
 * client. It can create one campaign per product, rename campaigns, change placements or products,
 * recreate campaigns, and pause or start them. Bulk methods cap their input and handle campaigns
 * one at a time with a delay between requests. They record a message for each failed item instead
 * of stopping, but rethrow cancellation. The store-based pause method finds the store and token
 * through injected delegates and reads the cached campaign from a local snapshot. It then calls
 * the token-based overload and writes the new status back to the snapshot.
 */
using SelmeBex.Domain.Promotion;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Api;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Advertising;

public sealed class WbCampaignBulkOperationsService : IDisposable {
    private readonly WbApiClient _api;
    private readonly OperationalSnapshotService _snapshots;
    /// <summary>
    /// Called on every store-based pause request, so the store list is read fresh each time rather
    /// than captured once.
    /// </summary>
    private readonly Func<IReadOnlyList<StoreProfile>> _stores;
    /// <summary>
    /// Maps a store ID to its API token; a null, empty or whitespace result makes the store-based
    /// pause request throw before any API call.
    /// </summary>
    private readonly Func<string, string> _loadToken;
    /// <summary>
    /// Throws InvalidOperationException when the Wildberries store, its token or the cached
    /// campaign cannot be found; API errors from the overload propagate. A failed local save does
    /// not fail the call: the result then carries a warning, while an empty message means the
    /// status was also stored.
    /// </summary>
    public async Task<WbCampaignStateResult> SetCampaignPausedAsync(
        string storeId, long campaignId, bool paused, CancellationToken cancellationToken) {
        var store = _stores().FirstOrDefault(candidate =>
            candidate.Id == storeId && candidate.Marketplace == MarketplaceKind.Wildberries) ?? throw new InvalidOperationException(
                "Магазин этой кампании не найден. Проверьте подключение магазина Wildberries и обновите список.");
        var token = _loadToken(store.Id);
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException(
                $"Для магазина «{store.DisplayName}» не сохранён API-токен Wildberries. Добавьте его в настройках магазина.");
        var snapshot = await _snapshots.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(store.Id, cancellationToken);
        // A missing snapshot, a missing campaign list and an unknown campaign ID all end in the
        // same exception through the null-conditional chain.
        var cached = snapshot?.AdvertisingCampaigns?.FirstOrDefault(item => item.Id == campaignId) ?? throw new InvalidOperationException(
                "Кампания не найдена в локальных данных этого магазина. Обновите список после фоновой синхронизации.");
        // Status checks run in the overload against the cached status, so a stale snapshot can
        // reject a request that Wildberries would accept.
        var campaign = await SetCampaignPausedAsync(
            token, cached, paused, null, cancellationToken);
        try {
            // Passes a default cancellation token, so the caller's cancellation cannot abort the
            // local save once the API has accepted the change. A false return and any swallowed
            // exception both fall through to the warning result.
            if (await _snapshots.UpdateWildberriesCampaignStatusAsync(
                store.Id, campaignId, campaign.Status, default))
                return new(campaign, string.Empty);
        } catch (Exception exception) when (exception is not OutOfMemoryException) {
        }
        return new(campaign,
            "WB подтвердил действие, но сохранить статус на устройстве не удалось. Он обновится после фоновой синхронизации.");
    }

    /// <summary>
    /// Waited between items in CreateOnePerProductAsync and RecreateAsync;
    /// ManagementRequestInterval is used between rename, product and pause/start requests. Neither
    /// delay follows the last item.
    /// </summary>
    private static readonly TimeSpan CreateCampaignInterval = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan ManagementRequestInterval = TimeSpan.FromMilliseconds(250);

    public WbCampaignBulkOperationsService(
        WbApiClient api, OperationalSnapshotService snapshots,
        Func<IReadOnlyList<StoreProfile>> stores, Func<string, string> loadToken) {
        _api = api;
        _snapshots = snapshots;
        _stores = stores;
        _loadToken = loadToken;
    }
    public Task<IReadOnlyList<PromotionCampaign>> LoadCampaignsAsync(string token, CancellationToken cancellationToken)
        => _api.GetPromotionCampaignsAsync(token, cancellationToken);

    public async Task<PromotionBulkOperationResult> CreateOnePerProductAsync(
        string token, PromotionBulkCreateRequest request, IProgress<string>? progress, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(request);
        // Drops non-positive IDs and duplicates, keeping first-seen order, then keeps at most 50;
        // for example [5, 0, 5, 7] becomes [5, 7].
        var nmIds = request.NmIds.Where(nmId => nmId > 0).Distinct().Take(50).ToArray();
        var startBudget = PromotionBudgetRefillPolicy.NormalizeDepositAmount(
            request.StartBudgetRubles);
        // NormalizeDepositAmount returning 0 for a positive request is treated as a budget below
        // the minimum shown in the message.
        if (request.StartBudgetRubles > 0 && startBudget == 0)
            throw new InvalidOperationException(
                $"Стартовый бюджет должен быть не менее {1000:N0} ₽.");
        // Auto-start is refused without a budget, so the start step never runs on an unfunded
        // campaign created here.
        if (request.StartAfterCreation && startBudget == 0)
            throw new InvalidOperationException("Для автоматического запуска укажите стартовый бюджет.");
        var created = new List<long>();
        var succeeded = 0;
        var errors = new List<string>();
        for (var index = 0; index < nmIds.Length; index++) {
            cancellationToken.ThrowIfCancellationRequested();
            var nmId = nmIds[index];
            progress?.Report(
                $"Создание кампании {index + 1:N0} " +
                $"из {nmIds.Length:N0} · nmID {nmId}…");
            try {
                // Per product, the steps are create, then deposit, then start. If a later step
                // fails, the new ID stays in created but succeeded is not incremented, so
                // CreatedCampaignIds can list more campaigns than Succeeded counts.
                var campaignId = await _api.CreatePromotionCampaignAsync(
                    token, BuildCreateRequest(request, nmId, index + 1), cancellationToken);
                created.Add(campaignId);
                if (startBudget > 0) {
                    progress?.Report(
                        $"Пополнение кампании ID {campaignId} " +
                        $"на {startBudget:N0} ₽…");
                    await _api.DepositPromotionCampaignBudgetAsync(
                        token, campaignId,
                        new() {
                            AmountRubles = startBudget,
                            Source = request.BudgetSource
                        }, cancellationToken);
                }
                if (request.StartAfterCreation) {
                    progress?.Report($"Запуск кампании ID {campaignId}…");
                    await _api.StartPromotionCampaignAsync(
                        token, campaignId, cancellationToken);
                }
                succeeded++;
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception exception) {
                errors.Add($"nmID {nmId}: {exception.Message}");
            }
            // Task.Delay receives the token, so cancelling during the wait also throws
            // OperationCanceledException.
            if (index + 1 < nmIds.Length)
                await Task.Delay(CreateCampaignInterval, cancellationToken);
        }
        return new() {
            Requested = nmIds.Length,
            Succeeded = succeeded,
            CreatedCampaignIds = created,
            Errors = errors
        };
    }

    public async Task<PromotionBulkOperationResult> RenameAsync(
        string token, IReadOnlyCollection<PromotionCampaign> campaigns, string nameTemplate,
        IProgress<string>? progress, CancellationToken cancellationToken) {
        // Keeps the first 50 campaigns in the caller's order; the 1-based index passed to the name
        // builder follows that order.
        var source = campaigns.Take(50).ToArray();
        var succeeded = 0;
        var errors = new List<string>();
        for (var index = 0; index < source.Length; index++) {
            var campaign = source[index];
            var name = BuildManagementName(nameTemplate, campaign, index + 1);
            progress?.Report(
                $"Переименование {index + 1:N0} " +
                $"из {source.Length:N0} · ID {campaign.Id}…");
            try {
                await _api.RenamePromotionCampaignAsync(token, campaign.Id, name, cancellationToken);
                succeeded++;
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception exception) {
                errors.Add($"ID {campaign.Id}: {exception.Message}");
            }
            if (index + 1 < source.Length)
                await Task.Delay(ManagementRequestInterval, cancellationToken);
        }
        return Result(source.Length, succeeded, errors);
    }

    public async Task<PromotionBulkOperationResult> UpdatePlacementsAsync(
        string token, IReadOnlyCollection<PromotionCampaign> campaigns,
        bool search, bool recommendations, CancellationToken cancellationToken) {
        // Only campaigns whose bid type is manual and payment type is cpm (case-insensitive) are
        // updated, at most 50, in a single API call. An exception from that call propagates with
        // no per-campaign errors.
        var updates = campaigns
            .Where(campaign =>
                string.Equals(campaign.BidType, "manual",
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(campaign.PaymentType, "cpm",
                    StringComparison.OrdinalIgnoreCase))
            .Take(50)
            .Select(campaign => new PromotionCampaignPlacementUpdate {
                CampaignId = campaign.Id,
                Search = search,
                Recommendations = recommendations
            }).ToArray();
        await _api.UpdatePromotionPlacementsAsync(token, updates, cancellationToken);
        // Requested counts every campaign passed in and Succeeded counts those sent. Whenever the
        // two differ, one generic message is added instead of per-campaign entries.
        return new() {
            Requested = campaigns.Count,
            Succeeded = updates.Length,
            Errors = campaigns.Count == updates.Length
                ? Array.Empty<string>()
                : ["Места размещения изменяются только у кампаний с ручной ставкой CPM."]
        };
    }

    /// <summary>
    /// The same add and delete lists are sent for each campaign, one request per campaign.
    /// </summary>
    public async Task<PromotionBulkOperationResult> UpdateProductsAsync(
        string token, IReadOnlyCollection<PromotionCampaign> campaigns,
        IReadOnlyCollection<long> addNmIds, IReadOnlyCollection<long> deleteNmIds,
        IProgress<string>? progress, CancellationToken cancellationToken) {
        var source = campaigns.Take(50).ToArray();
        var succeeded = 0;
        var errors = new List<string>();
        for (var index = 0; index < source.Length; index++) {
            var campaign = source[index];
            progress?.Report(
                $"Изменение товаров {index + 1:N0} " +
                $"из {source.Length:N0} · ID {campaign.Id}…");
            try {
                await _api.UpdatePromotionProductsAsync(token,
                    new() { CampaignId = campaign.Id, AddNmIds = addNmIds, DeleteNmIds = deleteNmIds }, cancellationToken);
                succeeded++;
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception exception) {
                errors.Add($"ID {campaign.Id}: {exception.Message}");
            }
            if (index + 1 < source.Length)
                await Task.Delay(ManagementRequestInterval, cancellationToken);
        }
        return Result(source.Length, succeeded, errors);
    }

    public async Task<PromotionBulkOperationResult> RecreateAsync(
        string token, IReadOnlyCollection<PromotionCampaign> campaigns, string nameTemplate,
        IProgress<string>? progress, CancellationToken cancellationToken) {
        // Only campaigns with status 4, 9 or 11 are recreated, at most 20; others are dropped
        // without an error message.
        var source = campaigns.Where(campaign => campaign.Status is 4 or 9 or 11)
            .Take(20).ToArray();
        var created = new List<long>();
        var errors = new List<string>();
        for (var index = 0; index < source.Length; index++) {
            var campaign = source[index];
            progress?.Report(
                $"Пересоздание {index + 1:N0} " +
                $"из {source.Length:N0} · ID {campaign.Id}…");
            try {
                // Products come from both NmIds and ProductBids, filtered to positive, distinct
                // IDs and capped at 50.
                var nmIds = campaign.NmIds.Concat(campaign.ProductBids.Select(product => product.NmId))
                    .Where(nmId => nmId > 0).Distinct().Take(50).ToArray();
                if (nmIds.Length == 0) throw new InvalidOperationException("В исходной кампании нет товаров.");
                // The new campaign copies the bid and payment types, and its placements are
                // derived from the old campaign's bids. The original is stopped only after the new
                // campaign is created.
                var newCampaignId = await _api.CreatePromotionCampaignAsync(
                    token, new() {
                        Name = BuildManagementName(nameTemplate, campaign, index + 1),
                        NmIds = nmIds,
                        BidType = campaign.BidType,
                        PaymentType = campaign.PaymentType,
                        PlacementTypes = ResolvePlacements(campaign)
                    }, cancellationToken);
                created.Add(newCampaignId);
                await _api.StopPromotionCampaignAsync(token, campaign.Id, cancellationToken);
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception exception) {
                errors.Add($"ID {campaign.Id}: {exception.Message}");
            }
            if (index + 1 < source.Length)
                await Task.Delay(CreateCampaignInterval, cancellationToken);
        }
        // Succeeded equals the number of created campaigns, so a campaign whose stop call failed
        // counts as succeeded and also has an error entry.
        return new() { Requested = source.Length, Succeeded = created.Count, CreatedCampaignIds = created, Errors = errors };
    }

    /// <summary>
    /// The unified check here is case-sensitive, unlike in ResolvePlacements.
    /// </summary>
    private static CreatePromotionCampaignRequest BuildCreateRequest(
        PromotionBulkCreateRequest source, long nmId, int index) => new() {
            Name = PromotionCampaignConflictAnalyzer.BuildName(source.NameTemplate, nmId, index),
            NmIds = [nmId],
            BidType = source.BidType,
            PaymentType = source.PaymentType,
            PlacementTypes = source.BidType == "unified"
                ? ["combined"]
                : BuildPlacements(source.Search, source.Recommendations)
        };

    /// <summary>
    /// Unified campaigns (case-insensitive) get combined placement. Otherwise search is included
    /// when any product has a search bid, or when none has a recommendation bid. Only
    /// recommendation bids gives ["recommendation"], both kinds give ["search", "recommendation"],
    /// and no bids give ["search"].
    /// </summary>
    private static IReadOnlyCollection<string> ResolvePlacements(PromotionCampaign campaign) {
        if (string.Equals(campaign.BidType, "unified",
                StringComparison.OrdinalIgnoreCase)) return ["combined"];
        var search = campaign.ProductBids.Any(product => product.SearchBidKopecks > 0);
        var recommendations = campaign.ProductBids.Any(product => product.RecommendationsBidKopecks > 0);
        return BuildPlacements(search || !recommendations, recommendations);
    }

    /// <summary>
    /// Never returns an empty list: with both flags false the result falls back to search.
    /// </summary>
    private static IReadOnlyCollection<string> BuildPlacements(bool search, bool recommendations) {
        var result = new List<string>();
        if (search) result.Add("search");
        if (recommendations) result.Add("recommendation");
        return result.Count == 0
            ? ["search"]
            : result;
    }

    private static string BuildManagementName(
        string template, PromotionCampaign campaign, int index) {
        // Uses the first ID from NmIds, then ProductBids, or 0 when the campaign has no products.
        var primaryNmId = campaign.NmIds.Concat(campaign.ProductBids.Select(product => product.NmId)).FirstOrDefault();
        // After the analyzer fills its placeholders, {id} and {name} are replaced
        // case-insensitively with the campaign's ID and current name.
        var name = PromotionCampaignConflictAnalyzer.BuildName(template, primaryNmId, index)
            .Replace("{id}", campaign.Id.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{name}", campaign.Name, StringComparison.OrdinalIgnoreCase);
        // Longer results are cut to their first 100 characters; a 130-character name keeps
        // characters 0 to 99.
        return name.Length <= 100 ? name : name[..100];
    }

    /// <summary>
    /// Builds a result without CreatedCampaignIds, for operations that create no campaigns.
    /// </summary>
    private static PromotionBulkOperationResult Result(
        int requested, int succeeded, IReadOnlyCollection<string> errors)
        => new() { Requested = requested, Succeeded = succeeded, Errors = errors };

    /// <summary>
    /// Disposes the API client that was passed into the constructor.
    /// </summary>
    public void Dispose() => _api.Dispose();

    /// <summary>
    /// Pausing targets status 11 and starting targets status 9. A campaign already in the target
    /// status is returned unchanged with no API call. Otherwise the return is a copy with the new
    /// status, and the input is left untouched.
    /// </summary>
    public async Task<PromotionCampaign> SetCampaignPausedAsync(
        string token, PromotionCampaign campaign, bool paused,
        IProgress<string>? progress, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(campaign);
        var desiredStatus = paused ? 11 : 9;
        if (campaign.Status == desiredStatus) return campaign;
        // Pausing is allowed only from status 9 and starting only from 4 or 11. For example,
        // starting from 9 has already returned above, and starting from any other status throws
        // here.
        if (paused ? campaign.Status != 9
            : campaign.Status is not (4 or 11))
            throw new InvalidOperationException(paused
                ? "На паузу можно поставить только активную кампанию. Обновите список."
                : "Запустить можно только готовую или приостановленную кампанию. Проверьте её статус в Wildberries и обновите список.");
        await ChangeCampaignPausedAsync(token, campaign, paused, progress, cancellationToken);
        return campaign with { Status = desiredStatus };
    }

    /// <summary>
    /// A start first fetches this campaign's budget and throws before the start call if the budget
    /// is missing or its total is not positive; a pause is sent directly.
    /// </summary>
    private async Task ChangeCampaignPausedAsync(
        string token, PromotionCampaign campaign, bool paused,
        IProgress<string>? progress, CancellationToken cancellationToken) {
        progress?.Report(paused ? $"Ставлю кампанию ID {campaign.Id} на паузу…" : $"Проверяю бюджет кампании ID {campaign.Id}…");
        if (!paused) {
            var budgets = await _api.GetPromotionCampaignBudgetsAsync(token, [campaign.Id], cancellationToken);
            if (!budgets.TryGetValue(campaign.Id, out var budget))
                throw new InvalidOperationException(
                    "WB не вернул бюджет этой кампании. Проверить баланс и запустить кампанию не удалось. Проверьте её статус в Wildberries и повторите попытку.");
            if (budget.TotalRubles <= 0)
                throw new InvalidOperationException(
                    $"Не хватает средств для запуска: баланс рекламной кампании равен 0 {budget.Currency}. Пополните бюджет в Wildberries и повторите запуск.");
            progress?.Report($"Запускаю кампанию ID {campaign.Id}…");
            await _api.StartPromotionCampaignAsync(token, campaign.Id, cancellationToken);
        } else await _api.PausePromotionCampaignAsync(token, campaign.Id, cancellationToken);
    }

    public async Task<PromotionBulkOperationResult> SetPausedAsync(
        string token, IReadOnlyCollection<PromotionCampaign> campaigns, bool paused,
        IProgress<string>? progress, CancellationToken cancellationToken) {
        // Ineligible campaigns are dropped without an API call: pausing keeps status 9, starting
        // keeps 4 or 11, at most 50. Unlike the single-campaign start, no budget check is made
        // here.
        var source = campaigns.Where(campaign => paused
                ? campaign.Status == 9
                : campaign.Status is 4 or 11)
            .Take(50).ToArray();
        var succeeded = 0;
        var errors = new List<string>();
        for (var index = 0; index < source.Length; index++) {
            var campaign = source[index];
            progress?.Report(
                $"{(paused ? "Пауза" : "Запуск")} {index + 1:N0} из {source.Length:N0} " +
                $"· ID {campaign.Id}…");
            try {
                if (paused)
                    await _api.PausePromotionCampaignAsync(token, campaign.Id, cancellationToken);
                else
                    await _api.StartPromotionCampaignAsync(token, campaign.Id, cancellationToken);
                succeeded++;
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception exception) {
                errors.Add($"ID {campaign.Id}: {exception.Message}");
            }
            if (index + 1 < source.Length)
                await Task.Delay(ManagementRequestInterval, cancellationToken);
        }
        // Dropped campaigns add one generic message, and Requested counts every campaign passed
        // in. For example, pausing 60 active campaigns sends 50, reports Requested 60 and adds the
        // message.
        if (source.Length < campaigns.Count)
            errors.Add(paused
                ? "На паузу отправляются только активные кампании."
                : "Запускаются только готовые и приостановленные кампании.");
        return Result(campaigns.Count, succeeded, errors);
    }
}
