/*
 * Keeps the operational metric table layout and product lists as indented JSON in one SQLite
 * settings row. When that row is empty or whitespace, it reads a legacy JSON file instead,
 * normalizes it and writes it to the database, so later loads read the row. A single semaphore
 * serializes loads and saves against each other. Normalize repairs any state, including null. It
 * drops unknown and duplicate metric keys, upgrades the legacy morning preset, seeds defaults when
 * nothing valid remains, appends catalog metrics that have no layout, renumbers column order and
 * cleans the product key lists.
 */
using System.Text.Json;
using SelmeBex.Domain.Operational;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Operational;

/// <summary>
/// One metric column's saved layout. Order is only a sort key here, because Normalize renumbers
/// every layout to 0..n-1.
/// </summary>
public sealed record OperationalMetricLayout
{
    public required string Key { get; init; }
    public int Order { get; init; }
    public bool IsVisible { get; init; }
    public double Width { get; init; }
    public bool IsFrozen { get; init; }
}

public sealed record OperationalMetricCustomizationState
{
    public IReadOnlyList<OperationalMetricLayout> Metrics { get; init; } = [];
    public bool IsHeatmapEnabled { get; init; }
    public double ProductColumnWidth { get; init; }
    public IReadOnlyList<string> PinnedProducts { get; init; } = [];
    public IReadOnlyList<string> HiddenProducts { get; init; } = [];
    public IReadOnlyList<string> OrderedProducts { get; init; } = [];
}

public sealed class OperationalMetricCustomizationService
{
    private const string FileName = "operational-metric-customization.json";
    private const string DatabaseSettingKey = "operational-metric-customization";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly DurableAppDataStore _store;
    private readonly SqliteApplicationSettingsStore _database;
    /// <summary>
    /// One permit: a load, including its migration write, never overlaps a save.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public OperationalMetricCustomizationService(DurableAppDataStore? store = null)
    {
        _store = store ?? DurableAppDataStore.CreateDefault();
        _database = new SqliteApplicationSettingsStore(Path.Combine(_store.RootDirectory, "sytabex-analytics.db"));
    }

    public async Task<OperationalMetricCustomizationState> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string json = await _database.ReadAsync(DatabaseSettingKey, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(json))
            {
                // Deserializing the JSON text "null" yields null, which Normalize turns into the
                // default layout.
                return Normalize(JsonSerializer.Deserialize<OperationalMetricCustomizationState>(json, JsonOptions));
            }

            // The fallback value passed here is an empty state, which Normalize expands into the
            // morning preset defaults.
            OperationalMetricCustomizationState legacy = await _store.ReadJsonAsync(
                FileName,
                () => new OperationalMetricCustomizationState(),
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
            OperationalMetricCustomizationState migrated = Normalize(legacy);
            // Writing the migrated state back means later loads take the database branch above.
            await WriteDatabaseAsync(migrated, cancellationToken).ConfigureAwait(false);
            return migrated;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Normalization is static and runs before the gate is awaited, so only the write itself is
    /// serialized.
    /// </summary>
    public Task SaveAsync(OperationalMetricCustomizationState state, CancellationToken cancellationToken = default)
        => SaveCoreAsync(Normalize(state), cancellationToken);

    private async Task SaveCoreAsync(OperationalMetricCustomizationState state, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteDatabaseAsync(state, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private Task WriteDatabaseAsync(OperationalMetricCustomizationState state, CancellationToken cancellationToken) =>
        _database.WriteAsync(DatabaseSettingKey, JsonSerializer.Serialize(state, JsonOptions), DateTimeOffset.UtcNow, cancellationToken);

    /// <summary>
    /// Blank entries are dropped, the rest are trimmed and deduplicated by exact case. For example
    /// [" a ", "a", "  ", "A"] becomes ["a", "A"].
    /// </summary>
    private static IReadOnlyList<string> CleanKeys(IReadOnlyList<string>? keys) =>
        (keys ?? [])
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Select(key => key.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    public static OperationalMetricCustomizationState Normalize(OperationalMetricCustomizationState? state)
    {
        // True only when the visible keys, sorted by Order, match the legacy morning list exactly
        // in content and order.
        bool upgradeFromLegacyDefaults = (state?.Metrics ?? [])
            .Where(layout => layout.IsVisible)
            .OrderBy(layout => layout.Order)
            .Select(layout => layout.Key)
            .SequenceEqual(OperationalMetricPresets.LegacyMorningKeys);
        // Keeps only catalog keys. For a repeated key, group.Last() keeps the entry that appears
        // later in the input, and the stable sort keeps ties on Order in input order.
        List<OperationalMetricLayout> saved = (state?.Metrics ?? [])
            .Where(layout => !string.IsNullOrWhiteSpace(layout.Key))
            .Where(layout => OperationalMetricCatalog.Find(layout.Key) is not null)
            .GroupBy(layout => layout.Key, StringComparer.Ordinal)
            .Select(group => group.Last())
            .OrderBy(layout => layout.Order)
            .ToList();
        if (upgradeFromLegacyDefaults)
        {
            // The upgrade puts the current morning keys first and visible, in preset order. Each
            // width is copied from the first raw entry with that key, or 0 if there is none. The
            // other valid layouts follow, hidden.
            IReadOnlyList<string> keys = OperationalMetricPresets.Find("morning").MetricKeys;
            saved = keys.Select((key, order) => new OperationalMetricLayout
                    {
                        Key = key,
                        Order = order,
                        IsVisible = true,
                        Width = (state?.Metrics ?? []).FirstOrDefault(item => item.Key == key)?.Width ?? 0
                    })
                .Concat(saved
                    .Where(layout => !keys.Contains(layout.Key))
                    .Select(layout => layout with { IsVisible = false }))
                .ToList();
        }

        // Besides seeding the preset here, the flag also hides every catalog metric appended
        // below, so a fresh layout shows only the preset columns.
        bool empty = saved.Count == 0;
        if (empty)
        {
            IReadOnlyList<string> keys = OperationalMetricPresets.Find("morning")?.MetricKeys ?? [];
            foreach (string key in keys)
            {
                OperationalMetricDefinition? metric = OperationalMetricCatalog.Find(key);
                if (metric is null)
                {
                    continue;
                }
                saved.Add(new OperationalMetricLayout
                {
                    Key = key,
                    Order = saved.Count,
                    IsVisible = true,
                    Width = OperationalTableColumns.ColumnWidth(metric)
                });
            }
        }

        // Each catalog metric with no layout is appended in catalog order. For example, with 3
        // saved layouts, two missing metrics get Order 3 and 4.
        foreach (OperationalMetricDefinition metric in OperationalMetricCatalog.All
                     .Where(metric => saved.All(layout => layout.Key != metric.Key)))
        {
            saved.Add(new OperationalMetricLayout
            {
                Key = metric.Key,
                Order = saved.Count,
                IsVisible = !empty && metric.IsVisibleByDefault,
                Width = OperationalTableColumns.ColumnWidth(metric)
            });
        }

        // This renumbering removes gaps and duplicate Order values from the input. A null state
        // gets a disabled heatmap and a product column width of 0.
        return new OperationalMetricCustomizationState
        {
            IsHeatmapEnabled = state?.IsHeatmapEnabled ?? false,
            ProductColumnWidth = state?.ProductColumnWidth ?? 0,
            PinnedProducts = CleanKeys(state?.PinnedProducts),
            HiddenProducts = CleanKeys(state?.HiddenProducts),
            OrderedProducts = CleanKeys(state?.OrderedProducts),
            Metrics = saved.Select((layout, order) => layout with { Order = order }).ToArray()
        };
    }
}
