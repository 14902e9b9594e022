/*
 * Presents an advertising insights report as bindable text and collections. RefreshAsync passes
 * the advertising report, the profitability report and the campaigns to
 * WbAdvertisingInsightsCalculator.Build. It keeps the full product list privately and exposes
 * zones and formatted totals. Products shows the full list filtered by ProductFilterText, and
 * changing the filter re-filters that list without rebuilding the report. All work runs
 * synchronously, and the returned task is already completed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.ViewModels;

/// <summary>
/// Projection of AdvertisingProfitabilityReport: computes TACoS, SKU drill-down
/// and campaign zones without mutating the source profitability result.
/// </summary>
public sealed class WbAdvertisingInsightsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Holds the unfiltered products of the last successful build, and ApplyProductFilter rebuilds
    /// Products from it. Without it, clearing the filter could not bring hidden products back.
    /// </summary>
    private readonly List<WbAdvertisingProductInsight> _allProducts = [];

    private bool _isBusy;
    private bool _hasReport;
    private string _status = "Сначала рассчитайте прибыльность рекламы за выбранный период.";
    private string _productFilterText = "";
    private string _totalRevenue = "0,00 ₽";
    private string _advertisingRevenue = "0,00 ₽";
    private string _estimatedOrganicRevenue = "0,00 ₽";
    private string _advertisingSpend = "0,00 ₽";
    private string _tacOs = "0,0 %";
    private string _advertisingDrr = "0,0 %";
    private string _organicShare = "0,0 %";
    private string _coverageText = "";

    public ObservableCollection<WbAdvertisingProductInsight> Products { get; } = new();
    public ObservableCollection<WbAdvertisingZoneInsight> Zones { get; } = new();

    public bool IsBusy { get => _isBusy; private set => SetField(ref _isBusy, value); }
    public bool HasReport { get => _hasReport; private set => SetField(ref _hasReport, value); }
    public string Status { get => _status; private set => SetField(ref _status, value); }
    public string ProductFilterText
    {
        get => _productFilterText;
        // The filter runs again only when the text actually changes, because SetField reports
        // whether it did.
        set { if (SetField(ref _productFilterText, value)) ApplyProductFilter(); }
    }
    public string TotalRevenue { get => _totalRevenue; private set => SetField(ref _totalRevenue, value); }
    public string AdvertisingRevenue { get => _advertisingRevenue; private set => SetField(ref _advertisingRevenue, value); }
    public string EstimatedOrganicRevenue { get => _estimatedOrganicRevenue; private set => SetField(ref _estimatedOrganicRevenue, value); }
    public string AdvertisingSpend { get => _advertisingSpend; private set => SetField(ref _advertisingSpend, value); }
    public string TacOs { get => _tacOs; private set => SetField(ref _tacOs, value); }
    public string AdvertisingDrr { get => _advertisingDrr; private set => SetField(ref _advertisingDrr, value); }
    public string OrganicShare { get => _organicShare; private set => SetField(ref _organicShare, value); }
    public string CoverageText { get => _coverageText; private set => SetField(ref _coverageText, value); }

    public Task RefreshAsync(
        AdvertisingProfitabilityReport? advertising,
        ProfitabilityReport? profitability,
        IReadOnlyCollection<PromotionCampaign> campaigns,
        DateOnly? from,
        DateOnly? to)
    {
        // The earlier products, zones and totals are not cleared here. Only HasReport and Status
        // change.
        if (advertising is null || profitability is null)
        {
            HasReport = false;
            Status = "Расширенная аналитика не построена: основной расчёт не завершён.";
            return Task.CompletedTask;
        }

        try
        {
            // IsBusy is raised and lowered within this one synchronous call, since nothing here is
            // awaited.
            IsBusy = true;
            Status = "Собираю органику, TACoS и зоны…";
            var report = WbAdvertisingInsightsCalculator.Build(advertising, profitability, campaigns);

            // The product list is replaced before the filter is applied, so the current filter
            // text carries over to the new report.
            _allProducts.Clear();
            _allProducts.AddRange(report.Products);
            ApplyProductFilter();

            Replace(Zones, report.Zones);
            var totals = report.Totals;
            TotalRevenue = Money(totals.TotalRevenue);
            AdvertisingRevenue = Money(totals.AdvertisingRevenue);
            EstimatedOrganicRevenue = Money(totals.EstimatedOrganicRevenue);
            AdvertisingSpend = Money(totals.AdvertisingSpend);
            TacOs = Percent(totals.TacOs);
            AdvertisingDrr = Percent(totals.AdvertisingDrr);
            OrganicShare = Percent(totals.EstimatedOrganicShare);
            CoverageText = $"Товарная детализация покрывает {Money(report.ProductRevenueCoverage)} из {Money(totals.TotalRevenue)} общей выручки.";
            // The date range is added to the status only when both ends are given.
            var period = from is not null && to is not null ? $" · {from:dd.MM.yyyy}–{to:dd.MM.yyyy}" : "";
            Status = $"Готово{period}. Органика рассчитана оценочно: общая выручка минус атрибутированная WB рекламная выручка.";
            HasReport = true;
        }
        catch (Exception ex)
        {
            // If Build throws, the previous products and totals stay in place. HasReport becomes
            // false and the status shows the exception message.
            HasReport = false;
            Status = "Не удалось построить расширенную аналитику: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        return Task.CompletedTask;
    }

    private void ApplyProductFilter()
    {
        // A blank filter matches everything. Display name and vendor code match case-insensitively
        // in the current culture, while the NmId text matches by exact ordinal substring, so "123"
        // finds any id containing those digits.
        var needle = ProductFilterText.Trim();
        Replace(Products, _allProducts.Where(product =>
            needle.Length == 0
            || product.DisplayName.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
            || product.VendorCode.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
            || product.NmIdText.Contains(needle, StringComparison.Ordinal)));
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        // The collection is cleared and refilled rather than swapped, so bindings keep the same
        // instance.
        target.Clear();
        foreach (var item in source) target.Add(item);
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false for an equal value and raises no notification. Callers such as
        // ProductFilterText rely on this to skip extra work.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    private static string Money(decimal value) => value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " ₽";
    /// <summary>
    /// The "P1" format multiplies by 100, so 0.125 is shown as 12.5 percent in the current
    /// culture's style.
    /// </summary>
    private static string Percent(decimal value) => value.ToString("P1", System.Globalization.CultureInfo.CurrentCulture);

    public event PropertyChangedEventHandler? PropertyChanged;
}
