/*
 * Stores product events, custom metric definitions and the chosen dashboard metric IDs as one JSON
 * document in a SQLite settings row. Loading reads that row first. When the row is empty, it reads
 * the older JSON file from the app-data store and copies it into the database at once, so later
 * loads use the database. A semaphore serializes loads and saves within one service instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SelmeBex.Domain.Insights;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services;

public sealed record InsightsData
{
    public IReadOnlyList<ProductEvent> Events { get; init; } = Array.Empty<ProductEvent>();
    public IReadOnlyList<CustomMetricDefinition> Metrics { get; init; } = Array.Empty<CustomMetricDefinition>();
    public IReadOnlyList<Guid> DashboardMetricIds { get; init; } = Array.Empty<Guid>();
}

public sealed class InsightsDataService
{
    private const string FileName = "insights-data.json";
    private const string DatabaseSettingKey = "insights-data";
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
    private readonly DurableAppDataStore _store;
    private readonly SqliteApplicationSettingsStore _database;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public InsightsDataService(DurableAppDataStore? store = null)
    {
        _store = store ?? DurableAppDataStore.CreateDefault();
        // The database file is placed in the same root directory as the durable store.
        _database = new SqliteApplicationSettingsStore(Path.Combine(_store.RootDirectory, "sytabex-analytics.db"));
    }

    public async Task<InsightsData> LoadAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var database = await _database.ReadAsync(DatabaseSettingKey).ConfigureAwait(false);
            // A stored value that deserializes to null becomes an empty InsightsData instead of
            // falling back to the file.
            if (!string.IsNullOrWhiteSpace(database))
                return JsonSerializer.Deserialize<InsightsData>(database, JsonOptions) ?? new InsightsData();
            var legacy = await _store.ReadJsonAsync(FileName, () => new InsightsData(), JsonOptions).ConfigureAwait(false);
            await WriteDatabaseAsync(legacy).ConfigureAwait(false);
            return legacy;
        }
        finally { _gate.Release(); }
    }

    public async Task SaveAsync(InsightsData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await WriteDatabaseAsync(data).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Called only while _gate is held; each write replaces the whole serialized document and
    /// stamps it with the current UTC time.
    /// </summary>
    private Task WriteDatabaseAsync(InsightsData data)
        => _database.WriteAsync(DatabaseSettingKey, JsonSerializer.Serialize(data, JsonOptions), DateTimeOffset.UtcNow);
}
