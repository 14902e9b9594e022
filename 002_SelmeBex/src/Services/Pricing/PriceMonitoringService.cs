/*
 * Tracks marketplace prices for configured targets, letting callers add, rename or delete targets
 * and collect observations either by keyword search on Wildberries or Ozon or by fetching a
 * product card and a competitor card together. Every load-modify-save of the persisted state
 * passes through one semaphore, and each save raises StateChanged with the saved state. Collection
 * itself runs outside the gate, so the target is read again afterwards and the result is not
 * stored if the target was deleted or its keyword changed in the meantime. Successful observations
 * join a history trimmed per target, while failed ones only update the target's last error and
 * timing.
 */
using System.Diagnostics;
using System.Linq;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Pricing;
using SelmeBex.Services.SearchMonitoring;

namespace SelmeBex.Services.Pricing;

public sealed class PriceMonitoringService : IDisposable
{
    /// <summary>
    /// Maximum observations kept per target id by TrimHistory; once a target exceeds it, its oldest
    /// entries are dropped.
    /// </summary>
    private const int HistoryLimitPerTarget = 2200;

    private readonly PriceMonitoringStore _store;
    private readonly WbPriceSearchClient _wbSearch;
    private readonly OzonSearchClient _ozonSearch;
    private readonly WbCardPriceClient _wbCards;
    /// <summary>
    /// Optional; when it returns a price, that price replaces the search-derived product price in
    /// keyword observations.
    /// </summary>
    private readonly ICabinetPriceSource? _cabinetPrices;
    /// <summary>
    /// Optional; when set, Wildberries keyword searches try it first and fall back to _wbSearch
    /// only if it reports an error.
    /// </summary>
    private readonly IWbSearchSource? _wbBrowserSearch;
    /// <summary>
    /// Single-entry gate serializing load-modify-save on the store; it is not reentrant, so code
    /// holding it must not call FindTargetAsync or any other gated method.
    /// </summary>
    private readonly SemaphoreSlim _stateGate = new(1, 1);

    public PriceMonitoringService(
        PriceMonitoringStore store,
        WbPriceSearchClient wbSearch,
        OzonSearchClient ozonSearch,
        WbCardPriceClient wbCards,
        ICabinetPriceSource? cabinetPrices = null,
        IWbSearchSource? wbBrowserSearch = null)
    {
        _store = store;
        _wbSearch = wbSearch;
        _ozonSearch = ozonSearch;
        _wbCards = wbCards;
        _cabinetPrices = cabinetPrices;
        _wbBrowserSearch = wbBrowserSearch;
    }

    /// <summary>
    /// Raised inside the gate right after a save, on the thread that made the change; handlers
    /// receive the state that was just saved.
    /// </summary>
    public event EventHandler<PriceMonitoringStateChangedEventArgs>? StateChanged;

    public Task<PriceMonitoringState> LoadAsync()
    {
        return _store.LoadAsync();
    }

    public async Task<PriceMonitorTarget> AddTargetAsync(
        PriceMonitorTarget source,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the gate is taken, so invalid input fails without waiting, and
        // the validated target is what gets stored and returned.
        var target = PriceMonitoringPolicy.Validate(source);
        await _stateGate.WaitAsync(cancellationToken);

        try
        {
            var state = await _store.LoadAsync();
            // Duplicates are judged by the policy's identity rule, not by Id alone.
            if (state.Targets.Any(existing =>
                    PriceMonitoringPolicy.HasSameIdentity(existing, target)))
            {
                throw new InvalidOperationException("Такое отслеживание цены уже добавлено.");
            }

            state = state with { Targets = state.Targets.Append(target).ToArray() };
            await SaveAndNotifyAsync(state);
            return target;
        }
        finally
        {
            _stateGate.Release();
        }
    }

    public async Task<PriceMonitorTarget> UpdateKeywordAsync(
        string targetId,
        string keyword,
        CancellationToken cancellationToken = default)
    {
        await _stateGate.WaitAsync(cancellationToken);

        try
        {
            var state = await _store.LoadAsync();
            var updated = PriceMonitoringPolicy.ChangeKeyword(state, targetId, keyword);
            // ChangeKeyword handing back the same instance means nothing changed, so the save and
            // the event are skipped.
            if (!ReferenceEquals(updated, state))
            {
                await SaveAndNotifyAsync(updated);
            }

            // First throws InvalidOperationException if no target with this id exists in the
            // returned state.
            return updated.Targets.First(target => string.Equals(
                target.Id,
                targetId,
                StringComparison.Ordinal));
        }
        finally
        {
            _stateGate.Release();
        }
    }

    public async Task DeleteTargetAsync(string targetId, CancellationToken cancellationToken = default)
    {
        await _stateGate.WaitAsync(cancellationToken);

        try
        {
            var state = await _store.LoadAsync();
            // Removing a target also drops all its observations; an unknown id changes nothing in
            // content but still saves and notifies.
            state = state with
            {
                Targets = state.Targets
                    .Where(target => target.Id != targetId)
                    .ToArray(),
                Observations = state.Observations
                    .Where(observation => observation.TargetId != targetId)
                    .ToArray(),
            };
            await SaveAndNotifyAsync(state);
        }
        finally
        {
            _stateGate.Release();
        }
    }

    public async Task<PriceMonitorObservation> CollectAsync(
        string targetId,
        CancellationToken cancellationToken = default)
    {
        // The lookup holds the gate only briefly, so the slow collection below does not block
        // other state changes.
        var target = await FindTargetAsync(targetId, cancellationToken);
        var started = Stopwatch.GetTimestamp();
        var observation = target.Mode == PriceMonitoringMode.Keyword
            ? await CollectKeywordAsync(target, cancellationToken)
            : await CollectCompetitorAsync(target, cancellationToken);
        // Merges the total elapsed time with the source's own timing detail into one description
        // stored on the target.
        var timing = PriceCollectionTiming.Describe(
            Stopwatch.GetElapsedTime(started),
            observation.Timing);

        await _stateGate.WaitAsync(cancellationToken);

        try
        {
            var state = await _store.LoadAsync();
            var current = state.Targets.FirstOrDefault(item => item.Id == target.Id);
            // Guards against storing results for a target deleted during collection, or for an old
            // keyword after UpdateKeywordAsync changed it; the caller still gets the observation.
            if (current == null ||
                !string.Equals(current.Keyword, target.Keyword, StringComparison.Ordinal))
            {
                return observation;
            }

            // Only the matching target is updated; on failure it gets the observation's error, or
            // a generic message when the error is null, and on success an empty string.
            var nextTargets = state.Targets
                .Select(item => item.Id == target.Id
                    ? item with
                    {
                        LastAttemptAt = observation.CollectedAt,
                        LastError = observation.IsSuccessful ? "" : observation.Error ?? "Не удалось получить цены.",
                        LastTiming = timing,
                    }
                    : item)
                .ToArray();
            // Failed observations are kept out of the history, so charts and statistics only see
            // successful collections.
            var nextObservations = observation.IsSuccessful
                ? TrimHistory(state.Observations.Append(observation))
                : state.Observations;
            state = state with { Targets = nextTargets, Observations = nextObservations };

            await SaveAndNotifyAsync(state);
            return observation;
        }
        finally
        {
            _stateGate.Release();
        }
    }

    private async Task<PriceMonitorTarget> FindTargetAsync(
        string targetId,
        CancellationToken cancellationToken)
    {
        // Takes the gate on its own, so callers must not already hold it.
        await _stateGate.WaitAsync(cancellationToken);

        try
        {
            var state = await _store.LoadAsync();
            return state.Targets.FirstOrDefault(item => item.Id == targetId)
                ?? throw new InvalidOperationException("Отслеживание цены больше не существует.");
        }
        finally
        {
            _stateGate.Release();
        }
    }

    /// <summary>
    /// Works sequentially from a snapshot loaded without the gate; if a target is deleted after the
    /// snapshot, CollectAsync throws and the whole batch stops.
    /// </summary>
    public async Task<PriceMonitoringBatchResult> CollectAllAsync(CancellationToken cancellationToken)
    {
        var state = await _store.LoadAsync();
        var observations = new List<PriceMonitorObservation>();
        foreach (var target in state.Targets.Where(target => target.IsEnabled))
        {
            cancellationToken.ThrowIfCancellationRequested();
            observations.Add(await CollectAsync(target.Id, cancellationToken));
        }

        return new PriceMonitoringBatchResult { Observations = observations };
    }

    private async Task<PriceMonitorObservation> CollectKeywordAsync(
        PriceMonitorTarget target,
        CancellationToken cancellationToken)
    {
        var result = target.Marketplace switch
        {
            MarketplaceKind.Wildberries => await SearchWildberriesAsync(target, cancellationToken),
            MarketplaceKind.Ozon => await _ozonSearch.SearchAsync(target.Keyword, cancellationToken),
            _ => new WbSearchClientResult { Error = "Маркетплейс не поддерживается." },
        };
        var analysis = WbSearchMonitoringPolicy.Analyze(target.ProductId, result.Products);
        // The cabinet price wins when available; otherwise the target's price found in the search
        // results is used.
        var portalCardPrice = _cabinetPrices?.GetCabinetPrice(target.StoreId, target.ProductId);
        var productPrice = portalCardPrice ?? analysis.TargetPrice;
        return new PriceMonitorObservation
        {
            TargetId = target.Id,
            CollectedAt = DateTimeOffset.Now,
            ProductPrice = productPrice,
            PortalCardPrice = portalCardPrice,
            AveragePrice = analysis.AveragePrice,
            MedianPrice = analysis.MedianPrice,
            ProductCount = analysis.ProductCount,
            Distribution = PriceDistributionPolicy.Analyze(
                result.Products,
                target.ProductId),
            HttpStatus = result.HttpStatus,
            Error = result.Error,
            Timing = result.Timing,
        };
    }

    private async Task<WbSearchClientResult> SearchWildberriesAsync(
        PriceMonitorTarget target,
        CancellationToken cancellationToken)
    {
        // Without a browser source only the _wbSearch client is used and its result is returned as
        // is.
        if (_wbBrowserSearch == null)
        {
            return await _wbSearch.SearchAsync(
                target.Keyword,
                target.Destination,
                cancellationToken);
        }

        var browser = await _wbBrowserSearch.SearchAsync(
            target.Keyword,
            target.Destination,
            cancellationToken);
        // A null Error marks the browser result as successful.
        if (browser.Error == null)
        {
            return browser;
        }

        var browserTiming = browser.Timing;
        var handoffStarted = Stopwatch.GetTimestamp();
        var fallback = await _wbSearch.SearchAsync(
            target.Keyword,
            target.Destination,
            cancellationToken);
        var handoff = new PriceCollectionTiming();
        handoff.Add("запасной поиск", handoffStarted);
        // Blank parts are dropped, so a browser timing "A" and a handoff text "B" give "A; B",
        // while an empty browser timing gives just "B".
        var timing = string.Join(
            "; ",
            new[] { browserTiming, handoff.ToString() }.Where(part =>
                !string.IsNullOrWhiteSpace(part)));
        // When the fallback also fails, both messages are merged; identical messages such as
        // "timeout" and "timeout" collapse to one.
        return fallback.Error == null
            ? fallback with { Timing = timing }
            : fallback with
            {
                Error = CombineErrors(browser.Error, fallback.Error),
                Timing = timing,
            };
    }

    private async Task<PriceMonitorObservation> CollectCompetitorAsync(
        PriceMonitorTarget target,
        CancellationToken cancellationToken)
    {
        // Both ids are requested in a single call, and the answer is matched back to each id by
        // NmId below.
        var result = target.Marketplace == MarketplaceKind.Wildberries
            ? await _wbCards.GetProductsAsync(
                [target.ProductId, target.CompetitorProductId],
                target.Destination,
                cancellationToken)
            : await _ozonSearch.GetCardProductsAsync(
                [target.ProductId, target.CompetitorProductId],
                cancellationToken);
        var product = result.Products.FirstOrDefault(product => product.NmId == target.ProductId);
        var competitor = result.Products.FirstOrDefault(product => product.NmId == target.CompetitorProductId);
        var missingPriceParts = new List<string>();
        // The pattern treats a missing product, a null price, or a zero or negative price alike as
        // missing.
        if (product?.Price is not > 0m)
        {
            missingPriceParts.Add("цена выбранного товара");
        }

        if (competitor?.Price is not > 0m)
        {
            missingPriceParts.Add("цена конкурента");
        }

        // With both prices missing and a result error "503", this yields "Не найдена цена
        // выбранного товара и цена конкурента. 503"; with both prices present, the source error
        // passes through unchanged.
        var error = missingPriceParts.Count == 0
            ? result.Error
            : $"Не найдена {string.Join(" и ", missingPriceParts)}." +
              (string.IsNullOrWhiteSpace(result.Error) ? "" : $" {result.Error}");
        return new PriceMonitorObservation
        {
            TargetId = target.Id,
            CollectedAt = DateTimeOffset.Now,
            ProductPrice = product?.Price,
            PortalCardPrice = product?.Price,
            CompetitorPrice = competitor?.Price,
            CompetitorProductName = competitor?.Name ?? "",
            ProductCount = result.Products.Count,
            HttpStatus = result.HttpStatus,
            Error = error,
            Timing = result.Timing,
        };
    }

    /// <summary>
    /// Saving comes first so handlers never see an unsaved state; if SaveAsync throws, no event is
    /// raised.
    /// </summary>
    private async Task SaveAndNotifyAsync(PriceMonitoringState state)
    {
        await _store.SaveAsync(state);
        StateChanged?.Invoke(this, new PriceMonitoringStateChangedEventArgs(state));
    }

    /// <summary>
    /// Groups by target id, keeps each group's newest HistoryLimitPerTarget entries, then sorts
    /// everything oldest first; a target with 2201 observations loses its single oldest one.
    /// </summary>
    private static IReadOnlyList<PriceMonitorObservation> TrimHistory(
        IEnumerable<PriceMonitorObservation> observations)
    {
        // Keep the latest history for every target.
        return observations
            .GroupBy(o => o.TargetId, StringComparer.Ordinal)
            .SelectMany(group => group
                .OrderByDescending(o => o.CollectedAt)
                .Take(HistoryLimitPerTarget))
            .OrderBy(o => o.CollectedAt)
            .ToArray();
    }

    /// <summary>
    /// Drops null or blank messages, trims the rest, removes exact duplicates and joins them with
    /// spaces, returning null when nothing remains.
    /// </summary>
    private static string? CombineErrors(params string?[] errors)
    {
        var distinctErrors = errors
            .Where(error => !string.IsNullOrWhiteSpace(error))
            .Select(error => error!.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return distinctErrors.Length == 0 ? null : string.Join(" ", distinctErrors);
    }

    /// <summary>
    /// Disposes the gate and two of the clients; _ozonSearch and the optional sources are not
    /// disposed here.
    /// </summary>
    public void Dispose()
    {
        _stateGate.Dispose();
        _wbSearch.Dispose();
        _wbCards.Dispose();
    }
}
