using System.Text.Json;
using SelmeBex.Domain.Pricing;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Pricing;

/// <summary>
/// Price monitoring targets and their observation history, kept as one JSON value in the
/// analytics SQLite database. Each save replaces the whole state.
/// </summary>
public sealed class PriceMonitoringStore
{
    private const string StateKey = "price-monitoring.state";
    private readonly SqliteApplicationSettingsStore _settings;

    public PriceMonitoringStore(DurableAppDataStore dataStore) =>
        _settings = new SqliteApplicationSettingsStore(Path.Combine(dataStore.RootDirectory, "sytabex-analytics.db"));

    /// <summary>
    /// An empty state when nothing was saved yet.
    /// </summary>
    public async Task<PriceMonitoringState> LoadAsync()
    {
        var json = await _settings.ReadAsync(StateKey).ConfigureAwait(false);
        return json is null ? new PriceMonitoringState() : JsonSerializer.Deserialize<PriceMonitoringState>(json) ?? new PriceMonitoringState();
    }

    public Task SaveAsync(PriceMonitoringState state) =>
        _settings.WriteAsync(StateKey, JsonSerializer.Serialize(state), DateTimeOffset.UtcNow);
}
