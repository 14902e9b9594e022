/*
 * Drives a profitability screen. It loads saved preferences and a stored token, then checks the
 * chosen period against the active store's history. It parses the unit-cost and external-expense
 * text, saves the inputs and asks the database service for a report. The report is then projected
 * into bound collections and culture-formatted summary strings. RunAsync is the central path, and
 * both automatic-refresh entry points only gate and call it. IsBusy blocks re-entry, and the
 * cancellation source exists only during the database call. Dashboard metric cards are evaluated
 * from user formulas against the current report and its weekly trend.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Security;
using SelmeBex.Domain.Insights;
using SelmeBex.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SelmeBex.Services.Profitability;
using SelmeBex.Services.Security;

namespace SelmeBex.ViewModels;

public sealed class ProfitabilityViewModel : INotifyPropertyChanged, IDisposable
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private readonly ProfitabilityDatabaseService _databaseService;
    private readonly UserPreferencesService _preferencesService;
    private readonly TokenVaultService _tokenVault;
    private readonly InsightsDataService _dashboardInsightsService;
    /// <summary>
    /// Created in RunAsync just before the database call, then disposed and nulled in its finally
    /// block. Outside that window, Cancel and Dispose do nothing through the null-conditional
    /// calls.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Set by InitializeAsync before its first await. RunAsync uses it to load preferences lazily
    /// when the view never called InitializeAsync.
    /// </summary>
    private bool _initialized;

    public ProfitabilityViewModel(
        ProfitabilityDatabaseService databaseService,
        UserPreferencesService preferencesService,
        TokenVaultService tokenVault,
        InsightsDataService dashboardInsightsService)
    {
        _databaseService = databaseService;
        _preferencesService = preferencesService;
        _tokenVault = tokenVault;
        _dashboardInsightsService = dashboardInsightsService;
    }

    private ProfitabilityReport? _currentReport;
    public ProfitabilityReport? CurrentReport
    {
        get => _currentReport;
        // HasData is computed from CurrentReport and has no field of its own, so it is notified
        // here whenever the report instance changes.
        private set { if (SetField(ref _currentReport, value)) OnPropertyChanged(nameof(HasData)); }
    }
    public bool HasData => CurrentReport is not null;
    public ObservableCollection<ProfitabilityResultRow> VisibleItems { get; } = [];
    public ObservableCollection<ProfitabilityTrendRow> TrendItems { get; } = [];
    public ObservableCollection<DataQualityIssue> QualityIssues { get; } = [];
    public ObservableCollection<RevenueStructureRow> RevenueStructureItems { get; } = [];
    private ProfitabilityResultRow? _selectedProduct;
    public ProfitabilityResultRow? SelectedProduct
    {
        get => _selectedProduct;
        set => SetField(ref _selectedProduct, value);
    }
    private string _productSearchText = "";
    public string ProductSearchText
    {
        get => _productSearchText;
        // A real change rebuilds VisibleItems from Items at once. Assigning the same text does
        // nothing because SetField returns false.
        set { if (SetField(ref _productSearchText,value)) ApplyProductFilter(); }
    }
    private int _abcFilterIndex;
    public int AbcFilterIndex
    {
        get => _abcFilterIndex;
        // ApplyProductFilter maps 1–10 to a category string. 0 or any other value means no
        // category filter.
        set { if (SetField(ref _abcFilterIndex,value)) ApplyProductFilter(); }
    }
    private int _trendModeIndex;
    public int TrendModeIndex
    {
        get => _trendModeIndex;
        // Rebuilds TrendItems. Index 1 selects the monthly trend and any other value the weekly
        // one.
        set { if (SetField(ref _trendModeIndex,value)) ApplyTrendMode(); }
    }
    private string _salesSummary = "0 шт.";
    public string SalesSummary { get => _salesSummary; private set => SetField(ref _salesSummary,value); }
    private string _returnsSummary = "0 шт.";
    public string ReturnsSummary { get => _returnsSummary; private set => SetField(ref _returnsSummary,value); }
    private string _averageCheckSummary = "0,00 ₽";
    public string AverageCheckSummary { get => _averageCheckSummary; private set => SetField(ref _averageCheckSummary,value); }
    private string _buyoutRateSummary = "0,0 %";
    public string BuyoutRateSummary { get => _buyoutRateSummary; private set => SetField(ref _buyoutRateSummary,value); }
    private string _costSummary = "0,00 ₽";
    public string CostSummary { get => _costSummary; private set => SetField(ref _costSummary,value); }
    private string _wbDeductionsSummary = "0,00 ₽";
    public string WbDeductionsSummary { get => _wbDeductionsSummary; private set => SetField(ref _wbDeductionsSummary,value); }
    private string _taxSummary = "0,00 ₽";
    public string TaxSummary { get => _taxSummary; private set => SetField(ref _taxSummary,value); }
    private string _commissionSummary = "0,00 ₽";
    public string CommissionSummary { get => _commissionSummary; private set => SetField(ref _commissionSummary,value); }
    private string _acquiringSummary = "0,00 ₽";
    public string AcquiringSummary { get => _acquiringSummary; private set => SetField(ref _acquiringSummary,value); }
    private string _logisticsSummary = "0,00 ₽";
    public string LogisticsSummary { get => _logisticsSummary; private set => SetField(ref _logisticsSummary,value); }
    private string _storageSummary = "0,00 ₽";
    public string StorageSummary { get => _storageSummary; private set => SetField(ref _storageSummary,value); }
    private string _deductionsSummary = "0,00 ₽";
    public string DeductionsSummary { get => _deductionsSummary; private set => SetField(ref _deductionsSummary,value); }
    private string _penaltiesSummary = "0,00 ₽";
    public string PenaltiesSummary { get => _penaltiesSummary; private set => SetField(ref _penaltiesSummary,value); }
    private string _acceptanceSummary = "0,00 ₽";
    public string AcceptanceSummary { get => _acceptanceSummary; private set => SetField(ref _acceptanceSummary,value); }
    private string _externalCostsSummary = "0,00 ₽";
    public string ExternalCostsSummary { get => _externalCostsSummary; private set => SetField(ref _externalCostsSummary,value); }
    private string _externalExpensesOnlySummary = "0,00 ₽";
    public string ExternalExpensesOnlySummary { get => _externalExpensesOnlySummary; private set => SetField(ref _externalExpensesOnlySummary,value); }
    private string _cashbackSummary = "0,00 ₽";
    public string CashbackSummary { get => _cashbackSummary; private set => SetField(ref _cashbackSummary,value); }
    private string _sppSummary = "0,0 %";
    public string SppSummary { get => _sppSummary; private set => SetField(ref _sppSummary,value); }
    private string _vatSummary = "0,00 ₽";
    public string VatSummary { get => _vatSummary; private set => SetField(ref _vatSummary,value); }
    private string _usnSummary = "0,00 ₽";
    public string UsnSummary { get => _usnSummary; private set => SetField(ref _usnSummary,value); }
    private string _qualitySummary = "Данные ещё не загружены";
    public string QualitySummary { get => _qualitySummary; private set => SetField(ref _qualitySummary,value); }
    private string _lastUpdatedText = "Расчёт ещё не выполнялся";
    public string LastUpdatedText { get => _lastUpdatedText; private set => SetField(ref _lastUpdatedText,value); }

    /// <summary>
    /// Sets CurrentReport first because ApplyTrendMode reads it. ApplyProductFilter reads Items,
    /// which ApplyReport fills before calling this, so swapping that order would filter stale rows.
    /// </summary>
    private void ApplyExtendedReport(ProfitabilityReport report)
    {
        CurrentReport=report;
        ApplyProductFilter();ApplyTrendMode();
        QualityIssues.Clear();
        // Most severe issues come first, by descending enum value of Severity, then by category
        // within each severity.
        foreach(DataQualityIssue issue in report.QualityIssues.OrderByDescending(x=>x.Severity).ThenBy(x=>x.Category)) QualityIssues.Add(issue);
        RevenueStructureItems.Clear();
        foreach(RevenueStructureRow row in report.RevenueStructure) RevenueStructureItems.Add(row);
        ProfitabilityTotals total=report.Totals;
        SalesSummary=$"{total.SoldUnits:N0} шт.";ReturnsSummary=$"{total.ReturnedUnits:N0} шт.";
        AverageCheckSummary=Money(total.AverageCheck);BuyoutRateSummary=Percent(total.BuyoutRate);
        CostSummary=Money(total.CostOfGoods);WbDeductionsSummary=Money(total.WbDeductions);TaxSummary=Money(total.Tax);CommissionSummary=Money(total.Commission);AcquiringSummary=Money(total.Acquiring);LogisticsSummary=Money(total.Logistics);
        StorageSummary=Money(total.Storage);DeductionsSummary=Money(total.Deductions);PenaltiesSummary=Money(total.Penalties);AcceptanceSummary=Money(total.Acceptance);ExternalCostsSummary=Money(total.ExternalExpenses);ExternalExpensesOnlySummary=Money(total.ExternalExpenses);CashbackSummary=Money(total.Cashback);SppSummary=Percent(total.SppRate);VatSummary=Money(total.Vat);UsnSummary=Money(total.Usn);
        // Only Error and Warning severities are counted. A report whose issues all have other
        // severities still shows the passed message.
        int errors=report.QualityIssues.Count(x=>x.Severity==DataQualitySeverity.Error);int warnings=report.QualityIssues.Count(x=>x.Severity==DataQualitySeverity.Warning);
        QualitySummary=errors==0&&warnings==0?"Проверка пройдена без замечаний":$"Ошибок {errors:N0} · предупреждений {warnings:N0}";
        // Uses the local clock at the moment the report is applied, not any time carried by the
        // report.
        LastUpdatedText=$"Обновлено {DateTime.Now:dd.MM.yyyy HH:mm}";
    }

    private void ApplyProductFilter()
    {
        VisibleItems.Clear();
        // Index 10 selects a no-profit label compared against AbcCategory like the letter pairs.
        // For example, index 5 keeps only rows whose AbcCategory equals "BB", ignoring case.
        string abc=AbcFilterIndex switch{1=>"AA",2=>"AB",3=>"AC",4=>"BA",5=>"BB",6=>"BC",7=>"CA",8=>"CB",9=>"CC",10=>"Нет прибыли",_=>""};
        // After trimming, whitespace-only input counts as empty and lets every row that passes the
        // category filter through.
        string search=ProductSearchText.Trim();
        // A row is kept when its category matches and the search text occurs in the display name,
        // vendor code or NmIds text, or in any barcode row's barcode or size. Names, vendor codes
        // and sizes compare culture-aware; NmIds and barcodes compare ordinally, both ignoring
        // case. VisibleItems stays empty until ApplyReport has filled Items.
        foreach (ProfitabilityResultRow row in Items.Where(row=>(abc.Length==0||string.Equals(row.AbcCategory,abc,StringComparison.OrdinalIgnoreCase))&&(search.Length==0||row.DisplayName.Contains(search,StringComparison.CurrentCultureIgnoreCase)||row.VendorCode.Contains(search,StringComparison.CurrentCultureIgnoreCase)||row.NmIds.Contains(search,StringComparison.OrdinalIgnoreCase)||row.BarcodeRows.Any(x=>x.Barcode.Contains(search,StringComparison.OrdinalIgnoreCase)||x.TechSize.Contains(search,StringComparison.CurrentCultureIgnoreCase)))))VisibleItems.Add(row);
    }

    private void ApplyTrendMode()
    {
        TrendItems.Clear();
        // Without a report the source is empty, so TrendItems is simply cleared.
        IReadOnlyList<ProfitabilityTrendRow> source=CurrentReport is null?Array.Empty<ProfitabilityTrendRow>():TrendModeIndex==1?CurrentReport.MonthlyTrend:CurrentReport.WeeklyTrend;
        // Widths are set on the row objects before they are added, so bound items appear already
        // scaled.
        ScaleTrendBars(source);
        foreach(ProfitabilityTrendRow row in source) TrendItems.Add(row);
    }

    /// <summary>
    /// Each bar's length is its absolute value relative to the largest absolute value in the set,
    /// capped at 260. Revenues 100, -50 and 200 give widths 130, 65 and 260, so negative values
    /// draw as long as positive ones. The rows are mutated in place, and switching modes rescales
    /// the other trend list's rows.
    /// </summary>
    private static void ScaleTrendBars(IReadOnlyCollection<ProfitabilityTrendRow> rows)
    {
        // DefaultIfEmpty(0) keeps Max from throwing on an empty list. A zero maximum then yields
        // zero widths instead of a division by zero.
        decimal maxRevenue=rows.Select(x=>Math.Abs(x.Revenue)).DefaultIfEmpty(0).Max();
        decimal maxProfit=rows.Select(x=>Math.Abs(x.Profit)).DefaultIfEmpty(0).Max();
        foreach(ProfitabilityTrendRow row in rows)
        {
            row.RevenueBarWidth=maxRevenue==0?0:Convert.ToDouble(Math.Abs(row.Revenue)/maxRevenue*260);
            row.ProfitBarWidth=maxProfit==0?0:Convert.ToDouble(Math.Abs(row.Profit)/maxProfit*260);
        }
    }

    private string _token = "";
    public string Token
    {
        get => _token;
        set => SetField(ref _token, value);
    }

    private bool _saveToken = true;
    public bool SaveToken
    {
        get => _saveToken;
        set => SetField(ref _saveToken, value);
    }

    /// <summary>
    /// The default window of the last 30 days is evaluated at construction. InitializeAsync
    /// replaces it with the saved preference values.
    /// </summary>
    private DateTimeOffset? _dateFrom = DateTimeOffset.Now.AddDays(-30);
    public DateTimeOffset? DateFrom
    {
        get => _dateFrom;
        set => SetField(ref _dateFrom, value);
    }

    private DateTimeOffset? _dateTo = DateTimeOffset.Now;
    public DateTimeOffset? DateTo
    {
        get => _dateTo;
        set => SetField(ref _dateTo, value);
    }

    private bool _includePaidStorage = true;
    public bool IncludePaidStorage
    {
        get => _includePaidStorage;
        set => SetField(ref _includePaidStorage, value);
    }

    private string _unitCostsText = "";
    public string UnitCostsText
    {
        get => _unitCostsText;
        set => SetField(ref _unitCostsText, value);
    }

    private string _externalExpensesText = "";
    public string ExternalExpensesText
    {
        get => _externalExpensesText;
        set => SetField(ref _externalExpensesText, value);
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetField(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanRun));
                OnPropertyChanged(nameof(CanCancel));
            }
        }
    }
    /// <summary>
    /// CanRun and CanCancel have no fields; the IsBusy setter raises their notifications.
    /// </summary>
    public bool CanRun => !IsBusy;
    public bool CanCancel => IsBusy;
    /// <summary>
    /// Raises no change notification. RunAsync resets it at the start and sets it true only when
    /// the database result reports finance data.
    /// </summary>
    public bool LastRunSucceeded { get; private set; }

    private string _status = "Заполните настройки и загрузите отчёт.";
    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    private string _revenueSummary = "0,00 ₽";
    public string RevenueSummary
    {
        get => _revenueSummary;
        private set => SetField(ref _revenueSummary, value);
    }

    private string _paymentSummary = "0,00 ₽";
    public string PaymentSummary
    {
        get => _paymentSummary;
        private set => SetField(ref _paymentSummary, value);
    }

    private string _profitSummary = "0,00 ₽";
    public string ProfitSummary
    {
        get => _profitSummary;
        private set => SetField(ref _profitSummary, value);
    }

    private string _marginSummary = "0,0 %";
    public string MarginSummary
    {
        get => _marginSummary;
        private set => SetField(ref _marginSummary, value);
    }

    private string _roiSummary = "0,0 %";
    public string RoiSummary
    {
        get => _roiSummary;
        private set => SetField(ref _roiSummary, value);
    }

    private string _rowsSummary = "Нет рассчитанных товаров";
    public string RowsSummary
    {
        get => _rowsSummary;
        private set => SetField(ref _rowsSummary, value);
    }

    public ObservableCollection<ProfitabilityResultRow> Items { get; } = [];

    public async Task InitializeAsync()
    {
        // The previous flag is captured before setting it so the status text can tell a first load
        // from a reload. Setting the flag before the awaits keeps a RunAsync started meanwhile
        // from initializing a second time.
        bool wasInitialized = _initialized;
        _initialized = true;
        UserPreferences preferences = await _preferencesService.LoadAsync();
        DateFrom = preferences.DateFrom;
        DateTo = preferences.DateTo;
        IncludePaidStorage = preferences.IncludePaidStorage;
        SaveToken = preferences.SaveToken;
        UnitCostsText = preferences.UnitCostsText;
        ExternalExpensesText = preferences.ExternalExpensesText;
        // An empty string stands in when the vault returns null, keeping Token non-null for the
        // string checks in RunAsync.
        Token = _tokenVault.Load() ?? "";
        // Dashboard metric definitions are reloaded on every initialization. Cards are only built
        // when a report already exists.
        await LoadDashboardMetricsAsync();
        if (!wasInitialized || Items.Count == 0)
            Status = "Настройки загружены. Выберите период и запустите расчёт по данным SQLite.";
        else
            Status = "Настройки обновлены.";
    }

    public async Task RunAsync()
    {
        // Re-entry guard. IsBusy only becomes true later, after validation, parsing and saving
        // preferences, so those steps run unguarded.
        if (IsBusy) return;
        if (!_initialized) await InitializeAsync();
        LastRunSucceeded = false;
        try
        {
            (DateOnly from, DateOnly to) = ValidateInput();
            StoreProfile? activeStore = StoreCatalogService.GetActiveStore();
            // A null store also fails this pattern, so past this point activeStore is always a
            // Wildberries or Ozon store.
            if (activeStore?.Marketplace is not (MarketplaceKind.Wildberries or MarketplaceKind.Ozon))
                throw new InvalidOperationException("Выберите магазин Wildberries или Ozon для расчёта прибыльности.");
            // TryClamp may narrow from and to to the store's available history and overwrites the
            // locals. A false result means the whole period lies before that history.
            if (activeStore is not null && !MarketplaceHistoryPolicy.TryClamp(
                    activeStore,
                    from,
                    to,
                    DateOnly.FromDateTime(DateTime.Today),
                    out from,
                    out to))
            {
                throw new InvalidOperationException(
                    $"Выбранный период раньше доступной истории магазина. " +
                    $"Самая ранняя дата — {MarketplaceHistoryPolicy.GetStoreEarliestDate(activeStore, DateOnly.FromDateTime(DateTime.Today)):dd.MM.yyyy}.");
            }
            // If either parser throws, preferences are not saved and the exception message becomes
            // the status.
            IReadOnlyList<UnitCostEntry> unitCosts = CsvDataParser.ParseUnitCosts(UnitCostsText);
            IReadOnlyList<ExternalExpenseEntry> externalExpenses = CsvDataParser.ParseExternalExpenses(ExternalExpensesText);
            // Inputs are persisted before the calculation, so they survive a failed or cancelled
            // run.
            await SavePreferencesAsync();
            // The token is written only when saving is enabled and the token is not blank. Turning
            // SaveToken off does not remove an already stored token here.
            if (SaveToken && !string.IsNullOrWhiteSpace(Token)) _tokenVault.Save(Token);

            // Any exception thrown before this line still reaches the finally block, where
            // disposing a null source is harmless and IsBusy is reset to false.
            IsBusy = true;
            _cancellation = new CancellationTokenSource();
            Status = "Читаю финансовый отчёт и хранение из SQLite…";
            // Preferences are re-read from the service, which now holds the values just saved, and
            // combined with the active store to build the calculation settings.
            ProfitabilityDatabaseResult result = await _databaseService.CalculateAsync(new()
            {
                Settings = MarketplaceProfitabilityContextFactory.CreateSettings(await _preferencesService.LoadAsync(), activeStore),
                Store = activeStore,
                From = from,
                To = to,
                UnitCosts = unitCosts,
                ExternalExpenses = externalExpenses,
                IncludePaidStorage = IncludePaidStorage
            }, _cancellation.Token);
            ApplyReport(result.Report);
            // ApplyReport has already set Status to its ready or warning text, so the service
            // message is prepended to it.
            Status = $"{result.Message} {Status}";
            LastRunSucceeded = result.HasFinanceData;
        }
        catch (OperationCanceledException)
        {
            // Only cancellation triggered through Cancel or Dispose is expected here; no report is
            // applied and the previous one stays visible.
            Status = "Загрузка отменена.";
        }
        catch (Exception ex)
        {
            // Every other failure is shown as text and not rethrown, so callers awaiting RunAsync
            // never observe it.
            Status = $"Ошибка: {ex.Message}";
        }
        finally
        {
            _cancellation?.Dispose();
            _cancellation = null;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Re-runs only when idle, when the snapshot carries finance data and when it belongs to the
    /// active store by ordinal id comparison. The snapshot's data itself is not used, because
    /// RunAsync recomputes from the database.
    /// </summary>
    public async Task ApplyAutomaticSnapshotAsync(WbApiRefreshSnapshot snapshot)
    {
        var activeStore = StoreCatalogService.GetActiveStore();
        if (IsBusy || snapshot.Finance is null || !string.Equals(activeStore?.Id, snapshot.StoreId, StringComparison.Ordinal))
            return;
        await RunAsync();
    }

    public async Task ApplyAutomaticOzonRefreshAsync(string storeId)
    {
        var activeStore = StoreCatalogService.GetActiveStore();
        // Ozon refreshes re-run only when the active store is Ozon and its id matches exactly.
        if (IsBusy || activeStore?.Marketplace != MarketplaceKind.Ozon || !string.Equals(activeStore.Id, storeId, StringComparison.Ordinal))
            return;
        await RunAsync();
    }

    /// <summary>
    /// Does nothing when no calculation is in progress, because the source exists only during the
    /// database call.
    /// </summary>
    public void Cancel() => _cancellation?.Cancel();

    private (DateOnly From, DateOnly To) ValidateInput()
    {
        if (DateFrom is null || DateTo is null) throw new InvalidOperationException("Укажите начало и конец периода.");
        // Only the calendar date in the value's own offset is kept, so the time of day does not
        // affect the range.
        DateOnly from = DateOnly.FromDateTime(DateFrom.Value.Date);
        DateOnly to = DateOnly.FromDateTime(DateTo.Value.Date);
        // Equal dates are allowed and give a one-day period.
        if (from > to) throw new InvalidOperationException("Дата начала не может быть позже даты окончания.");
        return (from, to);
    }

    private async Task SavePreferencesAsync()
    {
        // Expiration is stored only when the token is being saved and the inspector can read it.
        // Otherwise null is written, replacing any earlier stored expiration.
        DateTimeOffset? tokenExpiresAt = SaveToken && WbTokenInspector.TryGetExpiration(Token, out DateTimeOffset parsedExpiration)
            ? parsedExpiration
            : null;
        // The with-expression copies the current preferences and replaces only these fields.
        // Missing dates fall back to the 30-day default window.
        await _preferencesService.UpdateAsync(current => current with
        {
            DateFrom = DateFrom ?? DateTimeOffset.Now.AddDays(-30),
            DateTo = DateTo ?? DateTimeOffset.Now,
            IncludePaidStorage = IncludePaidStorage,
            SaveToken = SaveToken,
            TokenExpiresAt = tokenExpiresAt,
            UnitCostsText = UnitCostsText,
            ExternalExpensesText = ExternalExpensesText
        });
    }

    /// <summary>
    /// Items is filled first because the product filter reads it. ApplyExtendedReport then sets
    /// CurrentReport, which RebuildDashboardMetricCards needs or it leaves the cards empty.
    /// </summary>
    private void ApplyReport(ProfitabilityReport report)
    {
        Items.Clear();
        foreach (ProfitabilityResultRow item in report.Items) Items.Add(item);
        ApplyExtendedReport(report);
        RebuildDashboardMetricCards();
        RevenueSummary = Money(report.Totals.Revenue);
        PaymentSummary = Money(report.Totals.PaymentToAccount);
        ProfitSummary = Money(report.Totals.Profit);
        MarginSummary = Percent(report.Totals.Margin);
        RoiSummary = Percent(report.Totals.Roi);
        // Produces text such as "12 товаров · 340 строк отчёта · 95 шт.", counting products,
        // source report rows and net units.
        RowsSummary = $"{report.Items.Count:N0} товаров · {report.SourceRows:N0} строк отчёта · {report.Totals.NetUnits:N0} шт.";
        List<string> warnings = [];
        if (report.MissingCostRows > 0) warnings.Add($"без себестоимости: {report.MissingCostRows:N0} строк");
        // Unallocated amounts below one kopeck in absolute value are treated as rounding noise and
        // not reported.
        if (Math.Abs(report.UnallocatedStorage) >= 0.01m) warnings.Add("нераспределённое хранение: " + Money(report.UnallocatedStorage));
        if (Math.Abs(report.UnallocatedExternalExpenses) >= 0.01m) warnings.Add("нераспределённые внешние расходы: " + Money(report.UnallocatedExternalExpenses));
        Status = warnings.Count == 0
            ? "Расчёт готов. Формулы соответствуют книге «Оцифровка WB_v14_артикул»."
            : "Расчёт готов; проверьте данные: " + string.Join(", ", warnings) + ".";
    }

    /// <summary>
    /// Money uses two decimals in the current culture plus the ruble sign. Percent uses the P1
    /// format, which multiplies by 100, so report ratios are expected as fractions: 0.1234 shows as
    /// 12.3 percent.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    private static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);

    /// <summary>
    /// Returns whether the value actually changed so setters can trigger dependent updates only
    /// then. CallerMemberName supplies the property name for the notification.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Cancels and disposes an in-flight calculation's source. The field is not nulled here;
    /// RunAsync's finally block does that.
    /// </summary>
    public void Dispose()
    {
        _cancellation?.Cancel();
        _cancellation?.Dispose();
    }
    /// <summary>
    /// A single evaluator serves both the card values and the weekly growth comparisons.
    /// </summary>
    private readonly MetricExpressionEvaluator _dashboardMetricEvaluator = new();
    /// <summary>
    /// Starts empty until LoadDashboardMetricsAsync runs. It is replaced as a whole, by a record
    /// copy, when the selection is saved.
    /// </summary>
    private InsightsData _dashboardInsights = new();
    public ObservableCollection<DashboardMetricCard> DashboardMetricCards { get; } = [];
    public IReadOnlyList<CustomMetricDefinition> AvailableDashboardMetrics => _dashboardInsights.Metrics;
    /// <summary>
    /// Builds a new set on every read, so callers receive a snapshot that later selection changes
    /// do not affect.
    /// </summary>
    public IReadOnlySet<Guid> SelectedDashboardMetricIds => _dashboardInsights.DashboardMetricIds.ToHashSet();

    public async Task LoadDashboardMetricsAsync()
    {
        _dashboardInsights = await _dashboardInsightsService.LoadAsync();
        RebuildDashboardMetricCards();
    }

    public async Task SaveDashboardMetricSelectionAsync(IEnumerable<Guid> metricIds)
    {
        // Keeps only ids of known metrics and removes duplicates, keeping the first occurrence's
        // order. For example, [A, X, A] with X unknown becomes [A]. The result is then persisted
        // and the cards are rebuilt.
        HashSet<Guid> availableIds = _dashboardInsights.Metrics.Select(x => x.Id).ToHashSet();
        _dashboardInsights = _dashboardInsights with
        {
            DashboardMetricIds = metricIds.Where(availableIds.Contains).Distinct().ToArray()
        };
        await _dashboardInsightsService.SaveAsync(_dashboardInsights);
        RebuildDashboardMetricCards();
    }

    private void RebuildDashboardMetricCards()
    {
        DashboardMetricCards.Clear();
        // Without a report there is nothing to evaluate, so the cleared collection stays empty.
        if (CurrentReport is null) return;
        HashSet<Guid> selectedIds = _dashboardInsights.DashboardMetricIds.ToHashSet();
        // Variables come from the whole report plus the chosen period. Missing dates are passed as
        // null.
        IReadOnlyDictionary<string, decimal> variables = MetricVariableCatalog.FromReport(
            CurrentReport,
            DateFrom is null ? null : DateOnly.FromDateTime(DateFrom.Value.Date),
            DateTo is null ? null : DateOnly.FromDateTime(DateTo.Value.Date));
        // Cards follow the order of the metric definitions, not the order in which the ids were
        // selected.
        foreach (CustomMetricDefinition metric in _dashboardInsights.Metrics.Where(x => selectedIds.Contains(x.Id)))
        {
            // A metric whose formula fails to evaluate is left out of the cards. WeeklyGrowth
            // catches its own failures and returns empty text instead.
            try
            {
                decimal value = _dashboardMetricEvaluator.Evaluate(metric.Formula, variables);
                (string growthText, var growthBrush) = WeeklyGrowth(metric);
                DashboardMetricCards.Add(new DashboardMetricCard
                {
                    MetricId = metric.Id,
                    Name = metric.Name,
                    Formula = metric.Formula,
                    Unit = metric.Unit,
                    Value = value,
                    GrowthText = growthText,
                    GrowthBrush = growthBrush
                });
            }
            catch
            {
                // Skip an invalid metric without breaking the calculation screen.
            }
        }
    }

    private (string Text, Microsoft.UI.Xaml.Media.SolidColorBrush? Brush) WeeklyGrowth(CustomMetricDefinition metric)
    {
        // Growth needs at least two weeks to compare; otherwise no text and no brush are returned.
        if (CurrentReport is null || CurrentReport.WeeklyTrend.Count < 2) return ("", null);
        // Sorting by period start and taking the last two gives the previous week at index 0 and
        // the current week at index 1.
        ProfitabilityTrendRow[] weeks = CurrentReport.WeeklyTrend.OrderBy(x => x.PeriodStart).TakeLast(2).ToArray();
        try
        {
            // Both weeks use only the trend-derived variables from VariablesFromTrend; every other
            // variable evaluates as zero.
            decimal previous = _dashboardMetricEvaluator.Evaluate(metric.Formula, VariablesFromTrend(weeks[0]));
            decimal current = _dashboardMetricEvaluator.Evaluate(metric.Formula, VariablesFromTrend(weeks[1]));
            // A zero previous value yields no growth text instead of dividing by zero.
            if (previous == 0) return ("", null);
            // Dividing by the absolute previous value keeps the sign meaningful when the previous
            // value is negative: -100 to -50 gives +50%.
            decimal percent = (current - previous) / Math.Abs(previous);
            // The direction setting decides whether growth counts as good. Neutral metrics are
            // gray whatever the sign.
            bool positive = metric.GrowthDirection switch
            {
                MetricGrowthDirection.HigherIsBetter => percent >= 0,
                MetricGrowthDirection.LowerIsBetter => percent <= 0,
                _ => true
            };
            Windows.UI.Color color = metric.GrowthDirection == MetricGrowthDirection.Neutral
                ? Microsoft.UI.Colors.Gray
                : positive
                    ? Microsoft.UI.Colors.MediumSeaGreen
                    : Microsoft.UI.Colors.IndianRed;
            // Only positive changes get an explicit plus; negative values already carry their
            // minus from formatting.
            string sign = percent > 0 ? "+" : "";
            return ("за последнюю неделю " + sign + percent.ToString("P1", CultureInfo.CurrentCulture),
                new Microsoft.UI.Xaml.Media.SolidColorBrush(color));
        }
        catch
        {
            return ("", null);
        }
    }

    private static Dictionary<string, decimal> VariablesFromTrend(ProfitabilityTrendRow row)
    {
        // Starts from the catalog's full variable set at zero, then overwrites the names a trend
        // row can supply. Several names share one field: all revenue-like names take Revenue, and
        // sales and buyouts both take NetUnits.
        Dictionary<string, decimal> values = MetricVariableCatalog.Empty(0m);
        values["realisation"] = row.Revenue;
        values["totalSales"] = row.Revenue;
        values["orders"] = row.Revenue;
        values["order_sum"] = row.Revenue;
        values["revenue"] = row.Revenue;
        values["profit"] = row.Profit;
        values["marginality"] = row.Margin;
        values["margin"] = row.Margin;
        values["sales"] = row.NetUnits;
        values["buyouts"] = row.NetUnits;
        values["returns"] = row.ReturnedUnits;
        values["rejectionsAndReturns"] = row.ReturnedUnits;
        return values;
    }

}
