/*
 * Keeps per-campaign control settings for Ozon advertising: it saves control rules, starts and
 * stops campaigns through the gateway, and periodically refreshes the state of selected-products
 * campaigns. Campaigns are looked up in the local database snapshot for today, and stores come
 * from the injected delegate, filtered to Ozon. SaveRuleAsync and SetActiveAsync both hold one
 * semaphore around their read-modify-write of stored settings; ReadSettingAsync and
 * RefreshSelectedStatesAsync do not take it. After a successful state command, StateChanged
 * subscribers receive the store id.
 */
namespace SelmeBex.Services.Advertising;

public sealed class OzonAdvertisingControlService(
    OzonAdvertisingControlStore settings,
    OzonAdvertisingDatabaseService database,
    IOzonAdvertisingControlGateway gateway,
    Func<IReadOnlyList<Domain.Marketplaces.StoreProfile>> stores)
{
    /// <summary>
    /// A single slot, so a rule save and a state command never interleave their updates of the same
    /// stored settings.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    public event Action<string>? StateChanged;

    /// <summary>
    /// Throws if the store or the campaign is not found; otherwise it returns the stored setting,
    /// or a default whose kind is resolved from the campaign. It cannot be cancelled.
    /// </summary>
    public async Task<Domain.Promotion.OzonAdvertisingControlSetting> ReadSettingAsync(string storeId, string campaignId)
    {
        var campaign = await ReadCampaignAsync(FindStore(storeId), campaignId, CancellationToken.None);
        return await GetSettingAsync(storeId, campaign, CancellationToken.None);
    }

    public async Task SaveRuleAsync(Domain.Promotion.OzonAdvertisingControlSetting input)
    {
        await _gate.WaitAsync();
        try
        {
            var campaign = await ReadCampaignAsync(FindStore(input.StoreId), input.CampaignId, CancellationToken.None);
            // Unknown is rejected on its own; the next check catches numeric values cast into the
            // enum that match no member.
            if (input.Kind == Domain.Promotion.OzonAdvertisingControlKind.Unknown) throw new InvalidOperationException("Выберите тип управления Ozon.");
            if (!Enum.IsDefined(input.Kind)) throw new InvalidOperationException("Неизвестный тип управления Ozon.");
            EnsureMatchingKind(campaign, input.Kind);
            // Example: [" 12 ", "", "12", "7"] becomes ["12","7"] after trimming, dropping blanks
            // and ordinal deduplication.
            var skus = input.ControlledSkus.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
            // NumberStyles.None accepts digits only, with no sign, spaces or separators. Zero and
            // values too large for ulong are rejected as well.
            if (skus.Any(x => !ulong.TryParse(x, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value) || value == 0))
                throw new InvalidOperationException("SKU Ozon должны содержать только цифры.");
            // Saving resets the rule state and clears LastCheckedAt so the next refresh checks the
            // campaign. PausedSkus survive only if the kind is unchanged. A non-empty stored State
            // is kept; otherwise the campaign's state is used.
            await settings.UpdateAsync(input.StoreId, input.CampaignId, current => current with
            {
                Kind = input.Kind,
                MinimumStock = 0,
                PausedByRule = false,
                ControlledSkus = skus,
                LastCheckedAt = null,
                LastError = "",
                PausedSkus = current.Kind == input.Kind ? current.PausedSkus : [],
                State = current.State.Length > 0 ? current.State : campaign.State,
                LastAction = "Настройки кампании сохранены."
            });
        }
        finally { _gate.Release(); }
    }

    public async Task<string> SetActiveAsync(string storeId, string campaignId, bool active, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var store = FindStore(storeId);
            var campaign = await ReadCampaignAsync(store, campaignId, token);
            var setting = await GetSettingAsync(storeId, campaign, token);
            // Validation runs before any remote call, so an unsupported kind or status sends
            // nothing to Ozon.
            EnsureControllable(campaign, setting);
            // For selected products the SKU list is stored before the gateway call, so it stays
            // saved even if the command then fails.
            setting = await PrepareProductCommandAsync(store, setting, active, token);
            var state = await gateway.SetActiveAsync(store, setting, active, token);
            // PausedSkus are cleared only when a start is confirmed as running. After a stop they
            // stay stored, so the next start targets the same SKUs.
            await SaveStateAsync(setting, state, active ? "Отправлена команда запуска." : "Остановлена вручную.", token, active && state == "CAMPAIGN_STATE_RUNNING");
            NotifyChanged(store.Id);
            return state;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Only selected-products rows that are due are refreshed: never checked, or checked at least
    /// one interval before now. Grouping by store means one API call per store.
    /// </summary>
    public async Task RefreshSelectedStatesAsync(DateTimeOffset now, TimeSpan interval, CancellationToken token)
    {
        var stored = await settings.ReadAsync(token);
        foreach (var group in stored.Where(x => x.Kind == Domain.Promotion.OzonAdvertisingControlKind.SelectedOrderProducts &&
                                                (x.LastCheckedAt is null || now - x.LastCheckedAt >= interval))
                 .GroupBy(x => x.StoreId))
        {
            // A store that is no longer listed is recorded as an error on its rows.
            try
            {
                var store = FindStore(group.Key);
                // The gateway reports one state per store, so this state is written to every due
                // row of that store.
                var state = await gateway.GetSelectedProductsStateAsync(store, token);
                foreach (var row in group)
                    await settings.UpdateAsync(store.Id, row.CampaignId, current => current with
                    {
                        State = state,
                        StateObservedAt = DateTimeOffset.UtcNow,
                        LastCheckedAt = now,
                        LastError = ""
                    }, token);
            }
            catch (Exception error)
            {
                // LastCheckedAt is set even on failure, so a failing store is retried only after
                // the interval has passed.
                foreach (var row in group)
                    await settings.UpdateAsync(group.Key, row.CampaignId, current => current with
                    {
                        LastCheckedAt = now,
                        LastError = error.Message
                    }, token);
            }
        }
    }

    async Task<Domain.Promotion.OzonAdvertisingControlSetting> PrepareProductCommandAsync(
        Domain.Marketplaces.StoreProfile store, Domain.Promotion.OzonAdvertisingControlSetting setting,
        bool active, CancellationToken token)
    {
        if (setting.Kind != Domain.Promotion.OzonAdvertisingControlKind.SelectedOrderProducts) return setting;
        // Start uses the saved PausedSkus, or ControlledSkus when none are saved. Stop asks Ozon
        // for the currently enabled SKUs plus the saved paused ones. Example: a stop with enabled
        // ["5","6"] stores ["5","6"], and a later start enables those same SKUs.
        var skus = active
            ? setting.PausedSkus.Length > 0 ? setting.PausedSkus : setting.ControlledSkus
            : (await gateway.GetCampaignSkusAsync(store, setting, token)).ToArray();
        // An empty list throws before anything is stored.
        if (skus.Length == 0) throw new InvalidOperationException("Нет товаров для команды. Укажите SKU в настройках кампании.");
        await settings.UpdateAsync(store.Id, setting.CampaignId, current => current with
        {
            Kind = setting.Kind,
            PausedSkus = skus
        }, token);
        // Returns an updated copy so the gateway receives the new SKU list without reading it from
        // storage again.
        return setting with { PausedSkus = skus };
    }

    /// <summary>
    /// Clears PausedByRule, ManualHold and the error, and nulls LastCheckedAt so selected-products
    /// rows are due for the next refresh.
    /// </summary>
    Task SaveStateAsync(Domain.Promotion.OzonAdvertisingControlSetting setting, string state, string action, CancellationToken token, bool clearPausedSkus = false) =>
        settings.UpdateAsync(setting.StoreId, setting.CampaignId, current => current with
        {
            Kind = setting.Kind,
            State = state,
            StateObservedAt = DateTimeOffset.UtcNow,
            PausedByRule = false,
            ManualHold = false,
            LastAction = action,
            LastError = "",
            PausedSkus = clearPausedSkus ? [] : current.PausedSkus,
            LastCheckedAt = null
        }, token);

    void NotifyChanged(string storeId)
    {
        // The delegate is copied to a local before the null check, so a concurrent unsubscribe
        // cannot null it between the check and the calls.
        var subscribers = StateChanged;
        if (subscribers is null) return;
        // Each subscriber is called separately, so one that throws does not stop the rest.
        foreach (var subscriber in subscribers.GetInvocationList())
        {
            try { ((Action<string>)subscriber)(storeId); }
            catch (Exception) { }
        }
    }

    async Task<Domain.Promotion.OzonAdvertisingControlSetting> GetSettingAsync(string storeId, Domain.Promotion.OzonAdCampaign campaign, CancellationToken token)
    {
        var existing = (await settings.ReadAsync(token)).FirstOrDefault(x => x.StoreId == storeId && x.CampaignId == campaign.Id) ?? new()
        {
            StoreId = storeId,
            CampaignId = campaign.Id,
            State = campaign.State
        };
        // An Unknown kind is replaced by the policy's resolution only in the returned copy; the
        // stored row is not changed.
        return existing.Kind == Domain.Promotion.OzonAdvertisingControlKind.Unknown ? existing with
        {
            Kind = Domain.Promotion.OzonAdvertisingControlPolicy.ResolveKind(campaign)
        } : existing;
    }

    /// <summary>
    /// The delegate is called on each lookup, and the id must belong to an Ozon store.
    /// </summary>
    Domain.Marketplaces.StoreProfile FindStore(string storeId) => stores()
        .FirstOrDefault(x => x.Id == storeId && x.Marketplace == Domain.Marketplaces.MarketplaceKind.Ozon)
        ?? throw new InvalidOperationException("Магазин Ozon не найден.");

    async Task<Domain.Promotion.OzonAdCampaign> ReadCampaignAsync(Domain.Marketplaces.StoreProfile store, string campaignId, CancellationToken token)
    {
        // The campaign must be in today's snapshot, by local date. A null snapshot throws the same
        // error as a missing campaign.
        var day = DateOnly.FromDateTime(DateTime.Today);
        var snapshot = await database.ReadAsync(store, day, day, token);
        return snapshot?.Campaigns.FirstOrDefault(x => x.Id == campaignId) ?? throw new InvalidOperationException("Кампания ещё не загружена в локальную базу.");
    }

    static void EnsureControllable(Domain.Promotion.OzonAdCampaign campaign, Domain.Promotion.OzonAdvertisingControlSetting setting)
    {
        if (setting.Kind == Domain.Promotion.OzonAdvertisingControlKind.Unknown) throw new InvalidOperationException("Откройте настройки кампании и выберите тип управления оплатой за заказ.");
        EnsureMatchingKind(campaign, setting.Kind);
        if (!Domain.Promotion.OzonAdvertisingControlPolicy.CanChangeState(campaign.State))
            throw new InvalidOperationException("Этот статус кампании не поддерживает запуск и остановку.");
    }

    static void EnsureMatchingKind(Domain.Promotion.OzonAdCampaign campaign, Domain.Promotion.OzonAdvertisingControlKind kind)
    {
        var resolved = Domain.Promotion.OzonAdvertisingControlPolicy.ResolveKind(campaign);
        // When the policy resolves a kind, the setting must equal it. Otherwise only CPO campaigns
        // are accepted, with either order-product kind. Example: resolved Unknown, PaymentType
        // "CPO" and kind Clicks throws.
        if (resolved != Domain.Promotion.OzonAdvertisingControlKind.Unknown
            ? kind != resolved
            : campaign.PaymentType != "CPO" || kind is not (Domain.Promotion.OzonAdvertisingControlKind.AllOrderProducts or Domain.Promotion.OzonAdvertisingControlKind.SelectedOrderProducts))
            throw new InvalidOperationException("Тип управления не соответствует кампании Ozon. Проверьте настройки кампании.");
    }
}
