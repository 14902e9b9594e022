/*
 * Persists dashboard customization. The layout state is kept as a JSON file in the durable
 * app-data store and is normalized by DashboardCustomizationManager on both load and save. The
 * marketplace metric selection, trend metric selection and trend grouping are kept as single
 * string settings in the same store.
 */
using System.Text.Json;
using SelmeBex.Domain.Insights;
using Windows.Storage;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services;

public sealed class DashboardCustomizationService
{
    private const string FileName = "dashboard-customization.json";
    private const string MetricSelectionKey = "SytaBex.Dashboard.MarketplaceMetricKeys";
    private const string TrendMetricSelectionKey = "SytaBex.Dashboard.TrendMetricKeys";
    private const string TrendGroupingKey = "SytaBex.Dashboard.TrendGrouping";
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
    private readonly DurableAppDataStore _store;

    public DashboardCustomizationService(DurableAppDataStore? store = null)
    {
        _store = store ?? DurableAppDataStore.CreateDefault();
    }

    public async Task<DashboardCustomizationState> LoadAsync()
        => DashboardCustomizationManager.Normalize(await _store.ReadJsonAsync(
            FileName, () => new DashboardCustomizationState(), JsonOptions));

    public Task SaveAsync(DashboardCustomizationState state)
        => _store.WriteJsonAsync(FileName, DashboardCustomizationManager.Normalize(state), JsonOptions);

    /// <summary>
    /// With no stored value, the marketplace selection falls back to Windows local settings under
    /// the same key; the trend settings have no such fallback.
    /// </summary>
    public string? LoadMetricSelection()
        => _store.GetSetting(MetricSelectionKey, LegacyMetricSelection());
    public void SaveMetricSelection(string? value) => _store.SetSetting(MetricSelectionKey, value);
    public string? LoadTrendMetricSelection()
        => _store.GetSetting(TrendMetricSelectionKey, null);
    public void SaveTrendMetricSelection(string? value) => _store.SetSetting(TrendMetricSelectionKey, value);
    public string? LoadTrendGrouping() => _store.GetSetting(TrendGroupingKey, null);
    public void SaveTrendGrouping(string? value) => _store.SetSetting(TrendGroupingKey, value);
    /// <summary>
    /// Any exception from Windows local settings yields null. The method runs on every
    /// LoadMetricSelection call, even when the store already has a value, because its result is
    /// passed as an argument.
    /// </summary>
    private static string? LegacyMetricSelection()
        { try { return ApplicationData.Current.LocalSettings.Values[MetricSelectionKey]?.ToString(); } catch { return null; } }
}
