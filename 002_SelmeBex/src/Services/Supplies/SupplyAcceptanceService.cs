using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Security;
using SelmeBex.Domain.Supplies;
using SelmeBex.Services.Api;
using SelmeBex.Services.Security;

namespace SelmeBex.Services.Supplies;

/// <summary>
/// Loaded counts supplies returned by the list call. Detailed counts supplies whose missing parts
/// were all fetched without an exception.
/// </summary>
public sealed record SupplySyncResult(int Loaded, int Detailed);

/// <summary>
/// Чтение приёмок через WB Поставки API (список, карточка и состав).
/// </summary>
public sealed class SupplyAcceptanceService
{
    /// <summary>Столько поставок просит на экран — короткий разбор, чтобы список открывался сразу.</summary>
    public const int InteractiveDetailBatch = 25;

    /// <summary>
    /// Столько поставок дочитывает фоновая синхронизация за один круг. Каждая поставка
    /// сохраняется отдельно, так что отменённый круг не теряет уже дочитанного.
    /// </summary>
    public const int BackgroundDetailBatch = 200;

    /// <summary>
    /// Only failures in a row count; any success resets the counter.
    /// </summary>
    private const int MaxDetailFailuresInRow = 3;

    private static readonly int DefaultHistoryMonths = 12;
    private static readonly TimeSpan DetailRequestDelay = TimeSpan.FromSeconds(2);

    private readonly SupplyAcceptanceSqliteStore _store;
    private readonly TokenVaultService _tokenVault;
    private readonly WbApiClient _wbApi;

    public SupplyAcceptanceService(SupplyAcceptanceSqliteStore store, TokenVaultService tokenVault, WbApiClient wbApi)
    {
        _store = store;
        _tokenVault = tokenVault;
        _wbApi = wbApi;
    }

    /// <summary>Чтение без обращения к WB: открытие раздела никогда не ждёт сети.</summary>
    public Task<IReadOnlyList<AcceptedSupply>> LoadStoredAsync(string storeId, CancellationToken cancellationToken = default) =>
        _store.LoadSuppliesAsync(storeId, cancellationToken);

    public Task<IReadOnlyDictionary<long, int>> LoadGoodsCountsAsync(string storeId, CancellationToken cancellationToken = default) =>
        _store.CountGoodsAsync(storeId, cancellationToken);

    /// <summary>
    /// Фоновая полная синхронизация: список и первая порция составов. Длинные пачки выполняются
    /// порциями по <see cref="BackgroundDetailBatch"/> и не теряют прочитанного из-за отмены.
    /// </summary>
    public async Task<SupplySyncResult> SyncAsync(StoreProfile store, IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        // The list goes first, and RequireToken there throws before any contents work for a store
        // that is not Wildberries or has no key.
        var loaded = await SyncListAsync(store, progress, cancellationToken).ConfigureAwait(false);
        var detailed = await FillContentsAsync(store, BackgroundDetailBatch, progress, cancellationToken).ConfigureAwait(false);
        return new SupplySyncResult(loaded, detailed);
    }

    /// <summary>Интерактивный список: новые и изменившиеся поставки, без вычитки состава.</summary>
    public async Task<int> SyncListAsync(StoreProfile store, IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        var token = RequireToken(store);
        // Local date. With no stored acceptance date, the range reaches back DefaultHistoryMonths
        // (12) from today.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var from = await _store.GetLatestFactDateAsync(store.Id, cancellationToken).ConfigureAwait(false)
                   ?? today.AddMonths(-DefaultHistoryMonths);
        var supplies = await _wbApi.GetAcceptedSuppliesAsync(token, from, today, progress, cancellationToken).ConfigureAwait(false);
        await _store.SaveSuppliesAsync(store.Id, supplies, cancellationToken).ConfigureAwait(false);
        return supplies.Count;
    }

    /// <summary>
    /// Дочитывает карточку и состав у не больше чем <paramref name="maxSupplies"/> поставок,
    /// которым это нужно. Возвращает число реально дочитанных. Вычитка останавливается после
    /// <see cref="MaxDetailFailuresInRow"/> ошибок подряд.
    /// </summary>
    public async Task<int> FillContentsAsync(StoreProfile store, int maxSupplies, IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        var pending = await _store.LoadPendingContentsAsync(store.Id, maxSupplies, cancellationToken).ConfigureAwait(false);
        // An empty pending list returns 0 before the token is checked, so no key is needed then.
        if (pending.Count == 0)
        {
            return 0;
        }

        var token = RequireToken(store);
        var loaded = 0;
        var processed = 0;
        var failuresInRow = 0;
        // Число начатых запросов к WB: перед каждым, кроме первого, выдерживается пауза.
        var requests = 0;
        foreach (var supply in pending)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The shown number is 1-based.
            progress?.Report($"Состав поставок: {processed + 1} из {pending.Count}…");
            try
            {
                // Карточка и состав запрашиваются отдельно, каждый — только если его не хватает.
                if (supply.NeedsDetails)
                {
                    // requests++ passes the count before increment, so only the very first request
                    // goes without a pause. A supply that needs both parts waits between them: 3
                    // such supplies make 6 requests, 5 pauses and at least 10 s.
                    await ThrottleAsync(requests++, cancellationToken).ConfigureAwait(false);
                    var detailed = await _wbApi.GetSupplyDetailsAsync(token, supply.SupplyId, progress, cancellationToken).ConfigureAwait(false);
                    // The details are saved before the goods are requested, so a later goods
                    // failure leaves them stored while the supply still counts as failed.
                    await _store.SaveSuppliesAsync(store.Id, [detailed], cancellationToken).ConfigureAwait(false);
                }

                if (supply.NeedsGoods)
                {
                    await ThrottleAsync(requests++, cancellationToken).ConfigureAwait(false);
                    var goods = await _wbApi.GetSupplyGoodsAsync(token, supply.SupplyId, progress, cancellationToken).ConfigureAwait(false);
                    await _store.SaveGoodsAsync(store.Id, supply.SupplyId, goods, cancellationToken).ConfigureAwait(false);
                }

                // This also counts supplies that needed neither part.
                loaded++;
                failuresInRow = 0;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown and never counted as a failure. Everything saved before
                // it stays.
                throw;
            }
            catch (Exception)
            {
                // Сбой одной поставки не прерывает круг, пока ошибки не идут подряд.
                failuresInRow++;
                // Fail, ok, fail, fail keeps going; three failures in a row end the pass and leave
                // the rest pending.
                if (failuresInRow >= MaxDetailFailuresInRow)
                {
                    break;
                }
            }
            finally
            {
                processed++;
            }
        }

        return loaded;
    }

    /// <summary>Пауза перед запросом на поставку: к WB дозваниваются не чаще раза в две секунды.</summary>
    private static Task ThrottleAsync(int requestsBefore, CancellationToken cancellationToken) =>
        requestsBefore == 0 ? Task.CompletedTask : Task.Delay(DetailRequestDelay, cancellationToken);

    /// <summary>Состав по запросу пользователя: сначала база, дальше карточка и состав у WB.</summary>
    public async Task<IReadOnlyList<AcceptedSupplyGood>> LoadGoodsAsync(StoreProfile store, AcceptedSupply supply, IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        var stored = await _store.LoadGoodsAsync(store.Id, supply.SupplyId, cancellationToken).ConfigureAwait(false);
        // A non-empty stored list returns without a token or network call. An empty one always
        // triggers both requests, without throttling.
        if (stored.Count > 0)
        {
            return stored;
        }

        var token = RequireToken(store);
        var detailed = await _wbApi.GetSupplyDetailsAsync(token, supply.SupplyId, progress, cancellationToken).ConfigureAwait(false);
        await _store.SaveSuppliesAsync(store.Id, [detailed], cancellationToken).ConfigureAwait(false);
        var goods = await _wbApi.GetSupplyGoodsAsync(token, supply.SupplyId, progress, cancellationToken).ConfigureAwait(false);
        await _store.SaveGoodsAsync(store.Id, supply.SupplyId, goods, cancellationToken).ConfigureAwait(false);
        return goods;
    }

    private string RequireToken(StoreProfile store)
    {
        // The marketplace is checked before the key, so a non-Wildberries store fails even with a
        // saved key.
        if (store.Marketplace != MarketplaceKind.Wildberries)
        {
            throw new InvalidOperationException("Приёмки поставок отдаёт только Wildberries.");
        }

        var token = _tokenVault.Load(store.Id);
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException($"Для магазина «{store.Name}» не сохранён API-ключ.");
        }

        // Категории проверяются локально по payload токена, без запроса к WB.
        var inspection = WbTokenInspector.Inspect(token);
        // A token whose payload gives no permissions mask passes unchecked. Only a present mask
        // without the supplies permission is rejected.
        if (inspection.PermissionsMask is { } && !inspection.HasPermission(WbTokenInspector.SuppliesPermissionBit))
        {
            throw new InvalidOperationException(
                $"В токене магазина «{store.Name}» нет категории «Поставки». Перевыпустите токен в кабинете WB, отметив эту категорию.");
        }

        return token;
    }
}
