/*
 * Stores user preferences as one JSON record in two places: a SQLite settings row under a fixed
 * key and a JSON file in the app data store. Load, save and update all run under a one-slot
 * semaphore, so their load-compare-save steps never interleave. Loading prefers the database row,
 * falls back to the file, and then copies the file's record into the database. Required defaults
 * are reapplied to every record loaded or saved. Saves and updates compare the stored and new cost
 * texts, and raise CostsChanged after the lock is released.
 */
using System.Text.Json;
using SelmeBex.Domain.BuyerCommunication;
using SelmeBex.Domain.Promotion;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Domain.UnitEconomics;
using SelmeBex.Services.Persistence;
using Windows.Storage;

namespace SelmeBex.Services;

public sealed record UserPreferences
{
    /// <summary>
    /// Initializers run when the record is constructed, so a new instance covers the 30 days ending
    /// at that moment. Properties missing from stored JSON keep these initializer values.
    /// </summary>
    public DateTimeOffset DateFrom { get; init; } = DateTimeOffset.Now.AddDays(-30);

    public DateTimeOffset DateTo { get; init; } = DateTimeOffset.Now;

    public string? TaxSystem { get; init; }

    public int TaxModeIndex { get; init; }

    public double TaxRatePercent { get; init; } = 6;

    public double VatRatePercent { get; init; } = 20;

    /// <summary>
    /// The service's defaulting step forces this and SaveToken to true on every load and save,
    /// whatever value is passed in.
    /// </summary>
    public bool IncludePaidStorage { get; init; } = true;

    public bool SaveToken { get; init; } = true;

    public DateTimeOffset? TokenExpiresAt { get; init; }

    public string UnitCostsText { get; init; } = "";

    public string ExternalExpensesText { get; init; } = "";

    public IReadOnlyCollection<PromotionAutomationSetting> PromotionAutomation { get; init; }
        = Array.Empty<PromotionAutomationSetting>();

    public int WbAdvertisingBidderIntervalMinutes { get; init; } = 30;

    public int OzonAdvertisingBidderIntervalMinutes { get; init; } = 5;

    /// <summary>
    /// Of the three intervals, only this one is normalized by the service before it is saved or
    /// returned.
    /// </summary>
    public int BuyerCommunicationSyncIntervalMinutes { get; init; } = 15;

    public IReadOnlyCollection<CalculatorSavedCalculation> CalculatorCalculations { get; init; }
        = Array.Empty<CalculatorSavedCalculation>();

    public string? ProductAnalyticsExcelFolder { get; init; }

    public string? SupplyExcelFolder { get; init; }

    public SupplyCalculationSettings? SupplyCalculation { get; init; }

    public string? ProfitAndLossExcelFolder { get; init; }

    public bool? ProductAnalyticsExcelIncludeSizes { get; init; }

    /// <summary>
    /// A parseable TaxSystem name wins, ignoring case. Otherwise TaxModeIndex maps 0–3, e.g. a null
    /// TaxSystem with index 2 gives AusnIncome, and any other index gives UsnIncome.
    /// </summary>
    public int ResolveTaxSystemIndex()
    {
        // A null or unrecognized name fails to parse here and falls through to TaxModeIndex.
        if (Enum.TryParse<TaxSystemOption>(TaxSystem, ignoreCase: true, out var option))
        {
            return (int)option;
        }

        return TaxModeIndex switch
        {
            0 => (int)TaxSystemOption.UsnIncome,
            1 => (int)TaxSystemOption.UsnIncomeMinusExpenses,
            2 => (int)TaxSystemOption.AusnIncome,
            3 => (int)TaxSystemOption.AusnIncomeMinusExpenses,
            _ => (int)TaxSystemOption.UsnIncome
        };
    }
}

public sealed class UserPreferencesService
{
    /// <summary>
    /// File name of the JSON mirror kept beside the database row. Loading uses it as the fallback
    /// source.
    /// </summary>
    private const string FileName = "profitability-settings.json";
    private const string DatabaseSettingKey = "user-preferences";
    private const string LegacyTelegramSettingsFileName = "notification-settings.json";
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly DurableAppDataStore _store;
    private readonly SqliteApplicationSettingsStore _database;
    /// <summary>
    /// A non-reentrant lock, so no code that already holds it may call LoadAsync, SaveAsync or
    /// UpdateAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public event EventHandler? CostsChanged;

    public UserPreferencesService(DurableAppDataStore? store = null)
    {
        _store = store ?? DurableAppDataStore.CreateDefault();
        // The SQLite database file sits in the same root directory as the JSON mirror.
        _database = new SqliteApplicationSettingsStore(Path.Combine(_store.RootDirectory, "sytabex-analytics.db"));
    }

    public async Task<UserPreferences> LoadAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await LoadCoreAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(UserPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);

        await _gate.WaitAsync().ConfigureAwait(false);
        bool costsChanged;
        try
        {
            // The stored record is read first only to detect whether the cost texts change.
            var current = await LoadCoreAsync(CancellationToken.None).ConfigureAwait(false);
            var updated = ApplyRequiredDefaults(preferences);
            costsChanged = CostsDiffer(current, updated);
            await SaveCoreAsync(updated, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        // Raised after Release, so event handlers that call back into this service are not blocked
        // by this call's hold on the gate.
        RaiseCostsChanged(costsChanged);
    }

    public async Task<UserPreferences> UpdateAsync(
        Func<UserPreferences, UserPreferences> update,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(update);

        // If cancellation happens during the wait, the try block is never entered, so the gate is
        // not released for a slot that was never taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        bool costsChanged;
        UserPreferences updated;
        try
        {
            var current = await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
            // The delegate receives the current record with defaults applied. Its result is
            // defaulted again, so the delegate cannot turn off the forced flags.
            updated = ApplyRequiredDefaults(update(current));
            costsChanged = CostsDiffer(current, updated);
            await SaveCoreAsync(updated, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        RaiseCostsChanged(costsChanged);
        return updated;
    }

    private static bool CostsDiffer(UserPreferences current, UserPreferences updated)
    {
        // Ordinal comparison, so any edit to either cost text counts as a change, even one that
        // only alters case or whitespace. For example, "a" versus "A" raises the event.
        return !string.Equals(current.UnitCostsText, updated.UnitCostsText, StringComparison.Ordinal)
            || !string.Equals(current.ExternalExpensesText, updated.ExternalExpensesText, StringComparison.Ordinal);
    }

    private void RaiseCostsChanged(bool changed)
    {
        if (changed)
        {
            CostsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Every failure is swallowed, including a missing file, so calling this repeatedly is
    /// harmless.
    /// </summary>
    public static async Task RemoveLegacyTelegramSettingsAsync()
    {
        try
        {
            var settingsFile = await ApplicationData.Current.LocalFolder
                .GetFileAsync(LegacyTelegramSettingsFileName);
            await settingsFile.DeleteAsync();
        }
        catch
        {
        }
    }

    private async Task<UserPreferences> LoadCoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Malformed JSON or a SQLite error is ignored here, and the load falls through to the
            // JSON file.
            var json = await _database.ReadAsync(DatabaseSettingKey, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var fromDatabase = JsonSerializer.Deserialize<UserPreferences>(json, JsonOptions);
                if (fromDatabase is not null)
                {
                    return ApplyRequiredDefaults(fromDatabase);
                }
            }
        }
        catch (JsonException)
        {
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
        }

        // A new default record is passed as the fallback factory. Required defaults are applied to
        // whatever the store returns.
        var legacy = ApplyRequiredDefaults(await _store.ReadJsonAsync(
            FileName,
            () => new UserPreferences(),
            JsonOptions,
            cancellationToken).ConfigureAwait(false));

        try
        {
            // Copies the file's record into the database so the next load reads the database. A
            // SQLite failure here is ignored, so the load still returns the file's record.
            await WriteDatabaseAsync(legacy, cancellationToken).ConfigureAwait(false);
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
        }

        return legacy;
    }

    private async Task SaveCoreAsync(UserPreferences preferences, CancellationToken cancellationToken)
    {
        // The database is written before the file. If the database write throws, the file is left
        // unchanged and the exception reaches the caller.
        await WriteDatabaseAsync(preferences, cancellationToken).ConfigureAwait(false);
        await _store.WriteJsonAsync(FileName, preferences, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    private Task WriteDatabaseAsync(UserPreferences preferences, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(preferences, JsonOptions);
        return _database.WriteAsync(DatabaseSettingKey, json, DateTimeOffset.UtcNow, cancellationToken);
    }

    private static UserPreferences ApplyRequiredDefaults(UserPreferences preferences)
    {
        // The with expression returns a modified copy and leaves the caller's record unchanged.
        return preferences with
        {
            IncludePaidStorage = true,
            SaveToken = true,
            BuyerCommunicationSyncIntervalMinutes = BuyerCommunicationSyncPolicy.NormalizeIntervalMinutes(
                preferences.BuyerCommunicationSyncIntervalMinutes)
        };
    }
}
