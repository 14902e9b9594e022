/*
 * Holds the state of a profit-and-loss page and turns a computed statement into display rows and
 * an Excel export. LoadAsync checks the period and store filter, asks the data service for a
 * result, and Apply rebuilds Sections and the summary strings from it. Sections use a
 * Wildberries-style layout or an Ozon-only layout with Ozon captions. Row definitions set each
 * row's indent, weight, italics and whether it hides when zero. Data-change events from the
 * service are posted to the captured UI context and run through a two-second debounced reload. If
 * a load is already running, that reload is deferred until the load finishes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.ProfitAndLoss;
using SelmeBex.Domain.Tables;
using SelmeBex.Services;
using SelmeBex.Services.Analytics;
using Windows.UI.Text;

namespace SelmeBex.ViewModels;

/// <summary>
/// Состояние страницы P&L: выбранный период, настройки и уже рассчитанный
/// отчёт.
/// </summary>
public sealed class ProfitAndLossViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly ProfitAndLossDataService _dataService;
    private readonly SupplyWorkbookService _workbookService;
    private readonly UserPreferencesService _preferencesService;
    private readonly Func<IReadOnlyCollection<StoreProfile>> _storeProvider;
    /// <summary>
    /// Captured at construction; DataService_Changed posts through it, and when it is null no
    /// reload is ever queued from change events.
    /// </summary>
    private readonly SynchronizationContext? _uiContext;
    /// <summary>
    /// Created with a two-second interval and ReloadAfterSynchronization as its callback; both the
    /// change handler and the end of LoadAsync queue work through it.
    /// </summary>
    private readonly DebouncedAction _synchronizationReloadDebounce;
    /// <summary>
    /// Non-null only while LoadAsync is awaiting the service; Cancel and Dispose act on it.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Set when a debounced reload fires during a running load; the finally block of LoadAsync
    /// clears it and queues the reload again.
    /// </summary>
    private bool _reloadAfterSynchronization;
    private bool _disposed;
    /// <summary>
    /// Default period is the last fourteen days, today included: today minus 13 through today.
    /// </summary>
    private DateTimeOffset? _dateFrom = DateTimeOffset.Now.Date.AddDays(-13);
    private DateTimeOffset? _dateTo = DateTimeOffset.Now.Date;
    private int _marketplaceFilterIndex;
    private ProfitAndLossStoreOption? _selectedStore;
    private bool _isBusy;
    private bool _isExporting;
    private string _status = "Выберите период и обновите P&L.";
    private string _lastUpdatedText = "";
    private string _salesSummary = "0,00 ₽";
    private string _payoutSummary = "0,00 ₽";
    private string _profitSummary = "0,00 ₽";
    private string _marginSummary = "0,0 %";
    private string _roiSummary = "0,0 %";

    /// <summary>
    /// The index order here must match SelectedMarketplace: 0 means all, 1 Wildberries, 2 Ozon.
    /// </summary>
    public IReadOnlyList<string> MarketplaceOptions { get; } =
    [
        "Все маркетплейсы",
        "Wildberries",
        "Ozon"
    ];

    public ObservableCollection<ProfitAndLossStoreOption> StoreOptions { get; } = [];
    public ObservableCollection<ProfitAndLossSectionView> Sections { get; } = [];

    public ProfitAndLossViewModel(
        ProfitAndLossDataService dataService,
        SupplyWorkbookService workbookService,
        UserPreferencesService preferencesService,
        Func<IReadOnlyCollection<StoreProfile>> storeProvider)
    {
        _dataService = dataService;
        _workbookService = workbookService;
        _preferencesService = preferencesService;
        _storeProvider = storeProvider;
        _uiContext = SynchronizationContext.Current;
        _synchronizationReloadDebounce = new DebouncedAction(TimeSpan.FromSeconds(2),
            ReloadAfterSynchronization);
        _dataService.Changed += DataService_Changed;
    }

    public DateTimeOffset? DateFrom
    {
        get => _dateFrom;
        set => SetField(ref _dateFrom, value);
    }

    public DateTimeOffset? DateTo
    {
        get => _dateTo;
        set => SetField(ref _dateTo, value);
    }

    public int MarketplaceFilterIndex
    {
        get => _marketplaceFilterIndex;
        set
        {
            // Out-of-range indexes are clamped rather than rejected, so -1 becomes 0 and 5 becomes
            // 2. The store list is rebuilt only when the stored value actually changes.
            var normalized = Math.Clamp(value, 0, MarketplaceOptions.Count - 1);
            if (SetField(ref _marketplaceFilterIndex, normalized))
                RefreshStoreOptions();
        }
    }

    public ProfitAndLossStoreOption? SelectedStore
    {
        get => _selectedStore;
        set => SetField(ref _selectedStore, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // CanLoad, CanCancel and CanExport are computed from IsBusy, so bindings are told
            // about them whenever the flag flips.
            if (SetField(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanLoad));
                OnPropertyChanged(nameof(CanCancel));
                OnPropertyChanged(nameof(CanExport));
            }
        }
    }

    public bool IsExporting
    {
        get => _isExporting;
        private set
        {
            if (SetField(ref _isExporting, value))
                OnPropertyChanged(nameof(CanExport));
        }
    }

    public bool CanLoad => !IsBusy;
    public bool CanCancel => IsBusy;
    /// <summary>
    /// Sections is an ObservableCollection, and its count changes do not raise this property, which
    /// is why Apply raises CanExport by hand after replacing the sections.
    /// </summary>
    public bool CanExport => !IsBusy && !IsExporting && Sections.Count > 0;

    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    public string LastUpdatedText
    {
        get => _lastUpdatedText;
        private set => SetField(ref _lastUpdatedText, value);
    }

    public string SalesSummary
    {
        get => _salesSummary;
        private set => SetField(ref _salesSummary, value);
    }

    public string PayoutSummary
    {
        get => _payoutSummary;
        private set => SetField(ref _payoutSummary, value);
    }

    public string ProfitSummary
    {
        get => _profitSummary;
        private set => SetField(ref _profitSummary, value);
    }

    public string MarginSummary
    {
        get => _marginSummary;
        private set => SetField(ref _marginSummary, value);
    }

    public string RoiSummary
    {
        get => _roiSummary;
        private set => SetField(ref _roiSummary, value);
    }

    /// <summary>
    /// Only fills the store picker and sets a hint when no stores exist; no report is loaded here.
    /// </summary>
    public void Initialize()
    {
        RefreshStoreOptions();
        // Отчёт готов только после явного нажатия кнопки: при открытии
        // страницы база не читается.
        if (_storeProvider().Count == 0)
            Status = "Добавьте магазин в настройках, чтобы построить P&L.";
    }

    public async Task LoadAsync(bool forceRefresh = false)
    {
        // Re-entry is refused while a load runs and after disposal, so a second click or a
        // debounced reload cannot start a parallel request.
        if (IsBusy || _disposed)
            return;

        try
        {
            // Validation runs before IsBusy is set, so a bad period or an empty store filter
            // surfaces through the general catch as a status message with the busy flag untouched.
            var (from, to) = ValidatePeriod();
            var stores = SelectedStores();
            if (stores.Length == 0)
                throw new InvalidOperationException("Для выбранного фильтра нет магазинов.");

            IsBusy = true;
            _cancellation = new CancellationTokenSource();
            Status = "Пересчитываем P&L из исходных данных SQLite…";
            var result = await _dataService.LoadAsync(stores, _storeProvider(), from, to,
                forceRefresh, _cancellation.Token);
            // Apply runs only on success. After a cancellation or error, the previous Sections and
            // summaries stay on screen.
            Apply(result);
        }
        catch (OperationCanceledException)
        {
            Status = "Обновление P&L отменено.";
        }
        catch (Exception exception)
        {
            Status = "Ошибка P&L: " + exception.Message;
        }
        finally
        {
            // Clearing the token source here makes a later Cancel a no-op until the next load
            // starts.
            _cancellation?.Dispose();
            _cancellation = null;
            IsBusy = false;
            // Replays a reload that arrived while this load was running, so data changed mid-load
            // is picked up by one more pass.
            if (_reloadAfterSynchronization && !_disposed)
            {
                _reloadAfterSynchronization = false;
                _synchronizationReloadDebounce.Queue();
            }
        }
    }

    /// <summary>
    /// Only has an effect during a running load; otherwise the token source is null.
    /// </summary>
    public void Cancel()
    {
        _cancellation?.Cancel();
    }

    /// <summary>Путь к последнему созданному файлу P&L.</summary>
    public string? LastExportPath { get; private set; }

    public async Task ExportAsync(string directory)
    {
        // Cleared first so that a caller reading LastExportPath after an early return or a failure
        // sees null, not the previous file.
        LastExportPath = null;
        if (IsExporting)
            return;

        if (!CanExport)
        {
            Status = "Сначала рассчитайте P&L: выгружать нечего.";
            return;
        }

        try
        {
            IsExporting = true;
            // Each row is flattened to section, title, unit, current, previous and change. Missing
            // values become the text "нет цены" instead of a number. Percent values arrive already
            // scaled by ExportValue, so 0.125 is written as 12.5.
            var sections = Sections.SelectMany(section => section.Rows.Select(row =>
                new object[]
                {
                    section.Title,
                    row.Title,
                    row.UnitText,
                    row.CurrentMissing ? "нет цены" : row.CurrentValue,
                    row.PreviousMissing ? "нет цены" : row.PreviousValue,
                    row.ChangeText
                })).ToArray();
            var sheets = new List<SupplyWorkbookService.WorkbookSheet>
            {
                new("P&L",
                [
                    "Раздел",
                    "Статья",
                    "Ед. изм.",
                    "Текущий период",
                    "Предыдущий период",
                    "Изменение"
                ], sections)
            };
            // A second sheet records the filter that produced the numbers, built by
            // ExportParameters.
            sheets.Add(new SupplyWorkbookService.WorkbookSheet("Параметры",
                ["Параметр", "Значение"], ExportParameters()));
            // The service receives the directory, a base name and the sheets, and returns the full
            // path used for the status message.
            var path = await _workbookService.SaveCustomToDirectoryAsync(directory,
                "SytaBex_прибыли_и_убытки", sheets);
            LastExportPath = path;
            Status = $"Выгрузка «{Path.GetFileName(path)}» сохранена в «{Path.GetDirectoryName(path)}».";
        }
        catch (Exception exception)
        {
            Status = "Ошибка выгрузки: " + exception.Message;
        }
        finally
        {
            IsExporting = false;
        }
    }

    public async Task<string> GetExcelFolderAsync()
    {
        var preferences = await _preferencesService.LoadAsync();
        // The stored folder is passed through ResolveExistingDirectory before being returned.
        return SupplyWorkbookService.ResolveExistingDirectory(preferences.ProfitAndLossExcelFolder);
    }

    public async Task SetExcelFolderAsync(string folder)
    {
        // Only an existing, non-blank folder is saved; anything else throws to the caller instead
        // of being stored.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            throw new InvalidOperationException("Выберите существующую папку для выгрузки.");

        // The preferences record is copied with only the export folder replaced, leaving the other
        // settings as loaded.
        await _preferencesService.UpdateAsync(current =>
            current with { ProfitAndLossExcelFolder = folder });
    }

    /// <summary>
    /// Builds the parameter rows of the export. The period shows as "не выбран" unless both dates
    /// are set, and an empty LastUpdatedText is shown as a dash.
    /// </summary>
    private IReadOnlyList<object[]> ExportParameters() =>
    [
        new object[]
        {
            "Период",
            DateFrom is { } from && DateTo is { } to
                ? $"{from:dd.MM.yyyy} — {to:dd.MM.yyyy}"
                : "не выбран"
        },
        new object[] { "Маркетплейс", MarketplaceOptions[MarketplaceFilterIndex] },
        new object[] { "Магазин", SelectedStore?.DisplayName ?? "Все магазины" },
        new object[] { "Данные обновлены", LastUpdatedText.Length == 0 ? "—" : LastUpdatedText }
    ];

    /// <summary>
    /// Maps one data result onto everything the page shows: sections, summary tiles, the
    /// last-updated time and a status line.
    /// </summary>
    private void Apply(ProfitAndLossDataResult result)
    {
        var statement = result.Statement;
        // IsOzonOnly selects the Ozon layout and captions; any other result uses the general
        // layout.
        Replace(Sections, result.IsOzonOnly ? BuildOzonSections(statement, result) : BuildSections(statement, result));
        OnPropertyChanged(nameof(CanExport));
        // Format shows "нет цены" when the current value is missing. Payout is taken from
        // CurrentMetrics and formatted directly as money.
        SalesSummary = Format(statement[ProfitAndLossMetric.Revenue]);
        PayoutSummary = Money(result.CurrentMetrics.Payout);
        ProfitSummary = Format(statement[ProfitAndLossMetric.NetProfit]);
        MarginSummary = Format(statement[ProfitAndLossMetric.Margin]);
        RoiSummary = Format(statement[ProfitAndLossMetric.Roi]);
        // The timestamp is converted to local time; with no timestamp the text stays empty, which
        // ExportParameters turns into a dash.
        LastUpdatedText = result.LastUpdatedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "";

        var notes = new List<string>();
        if (result.ActiveSynchronizationCount > 0)
            notes.Add("часть данных ещё загружается в фоне");
        if (result.ErrorCount > 0)
            notes.Add($"ошибок загрузки: {result.ErrorCount:N0}");
        // Anything below one kopeck is treated as reconciled. A difference of -0.004 adds no note,
        // while -0.01 is reported as money.
        if (Math.Abs(statement.CurrentReconciliationDifference) >= 0.01m)
            notes.Add("удержания без статьи в расшифровке: " +
                      Money(statement.CurrentReconciliationDifference));
        // With no notes, the status names the product count and says the deduction breakdown
        // matches the total. Otherwise the notes are joined with " · ".
        Status = notes.Count == 0
            ? $"P&L рассчитан по {result.CurrentProductCount:N0} товарам, " +
              "расшифровка удержаний сходится с итогом."
            : "P&L рассчитан; " + string.Join(" · ", notes) + ".";
    }

    /// <summary>
    /// General layout: Root rows are bold at indent 0, Child rows sit at indent 1, and Detail rows
    /// are italic at indent 2. Optional rows sit at indent 1 and disappear when both periods are
    /// near zero. Payout closes the deductions section as a Root row.
    /// </summary>
    private static IReadOnlyList<ProfitAndLossSectionView> BuildSections(
        ProfitAndLossStatement statement, ProfitAndLossDataResult result) =>
    [
        Section("Продажи", statement,
            Root(ProfitAndLossMetric.Revenue), Child(ProfitAndLossMetric.AverageCheck),
            Child(ProfitAndLossMetric.BuyerCashback)),
        Section("Себестоимость", statement,
            Root(ProfitAndLossMetric.CostOfGoods)),
        Section("Удержания маркетплейсов", statement,
            Root(ProfitAndLossMetric.MarketplaceDeductions),
            Child(ProfitAndLossMetric.Commission),
            Child(ProfitAndLossMetric.Acquiring),
            Child(ProfitAndLossMetric.Logistics), Child(ProfitAndLossMetric.Storage),
            Child(ProfitAndLossMetric.Acceptance),
            Child(ProfitAndLossMetric.OtherDeductions),
            Detail(ProfitAndLossMetric.WbPromotion),
            Detail(ProfitAndLossMetric.Transit),
            Detail(ProfitAndLossMetric.SupplyChange),
            Detail(ProfitAndLossMetric.Jam),
            Detail(ProfitAndLossMetric.Utilization),
            Detail(ProfitAndLossMetric.ReviewWriteoff),
            Detail(ProfitAndLossMetric.OtherWbDeductions),
            Child(ProfitAndLossMetric.DefectCompensation),
            Child(ProfitAndLossMetric.DamageCompensation),
            Child(ProfitAndLossMetric.Penalties),
            Child(ProfitAndLossMetric.RewardCorrections),
            Child(ProfitAndLossMetric.LoyaltyParticipation),
            Detail(ProfitAndLossMetric.LoyaltyCommission),
            Detail(ProfitAndLossMetric.AccruedCashback),
            Child(ProfitAndLossMetric.PaymentSchedule),
            Optional(ProfitAndLossMetric.UnreconciledDeductions),
            Root(ProfitAndLossMetric.Payout)),
        Section("Налоги", statement,
            Child(ProfitAndLossMetric.TaxBase), Child(ProfitAndLossMetric.Vat),
            Child(ProfitAndLossMetric.Usn), Root(ProfitAndLossMetric.Tax)),
        Section("Внешние расходы", statement, ExpenseCategoryRows(statement, result),
            Root(ProfitAndLossMetric.OperatingExpenses),
            Child(ProfitAndLossMetric.Advertising),
            Child(ProfitAndLossMetric.OtherExternalExpenses)),
        Section("Финансовый результат", statement,
            Root(ProfitAndLossMetric.NetProfit),
            Root(ProfitAndLossMetric.Margin), Root(ProfitAndLossMetric.Roi))
    ];

    /// <summary>
    /// Ozon layout: it adds buyout and discount rows to sales and average logistics per unit under
    /// logistics, and lists USN before VAT. The external-expenses section uses Section rather than
    /// OzonSection, because only Section accepts the extra category rows.
    /// </summary>
    private static IReadOnlyList<ProfitAndLossSectionView> BuildOzonSections(
        ProfitAndLossStatement statement, ProfitAndLossDataResult result) =>
    [
        OzonSection("Продажи", statement,
            Root(ProfitAndLossMetric.Revenue),
            Child(ProfitAndLossMetric.BuyoutRate),
            Child(ProfitAndLossMetric.AverageCheck),
            Child(ProfitAndLossMetric.AveragePriceAfterMarketplaceDiscount),
            Child(ProfitAndLossMetric.MarketplaceDiscountRate)),
        OzonSection("Себестоимость", statement,
            Root(ProfitAndLossMetric.CostOfGoods)),
        OzonSection("Удержания Ozon", statement,
            Root(ProfitAndLossMetric.MarketplaceDeductions),
            Child(ProfitAndLossMetric.Commission),
            Child(ProfitAndLossMetric.Acquiring),
            Child(ProfitAndLossMetric.Logistics), Detail(ProfitAndLossMetric.AverageLogisticsPerUnit),
            Child(ProfitAndLossMetric.WbPromotion), Child(ProfitAndLossMetric.Storage),
            Child(ProfitAndLossMetric.Utilization),
            Child(ProfitAndLossMetric.OtherWbDeductions),
            Child(ProfitAndLossMetric.DamageCompensation),
            Optional(ProfitAndLossMetric.UnreconciledDeductions),
            Root(ProfitAndLossMetric.Payout)),
        Section("Внешние расходы", statement, ExpenseCategoryRows(statement, result),
            Root(ProfitAndLossMetric.OperatingExpenses)),
        OzonSection("Налоги", statement,
            Child(ProfitAndLossMetric.TaxBase),
            Child(ProfitAndLossMetric.Usn), Child(ProfitAndLossMetric.Vat),
            Root(ProfitAndLossMetric.Tax)),
        OzonSection("Финансовый результат", statement,
            Root(ProfitAndLossMetric.NetProfit),
            Root(ProfitAndLossMetric.Margin), Root(ProfitAndLossMetric.Roi))
    ];

    /// <summary>
    /// Same filtering and row building as Section, then each row title is replaced with an Ozon
    /// caption where the switch has one. Other metrics keep the general Title. This variant has no
    /// extra-rows parameter.
    /// </summary>
    private static ProfitAndLossSectionView OzonSection(
        string title, ProfitAndLossStatement statement,
        params ProfitAndLossRowDefinition[] rows) =>
        new()
        {
            Title = title,
            Rows = rows
                .Where(definition => IsVisible(statement, definition))
                .Select(definition => Row(statement[definition.Metric], definition) with
                {
                    Title = definition.Metric switch
                    {
                        ProfitAndLossMetric.Revenue => "Выручка итого",
                        ProfitAndLossMetric.AverageCheck => "Средняя цена продажи",
                        ProfitAndLossMetric.AveragePriceAfterMarketplaceDiscount => "Средняя цена со скидкой Ozon",
                        ProfitAndLossMetric.MarketplaceDiscountRate => "Скидка Ozon, %",
                        ProfitAndLossMetric.MarketplaceDeductions => "Все удержания Ozon",
                        ProfitAndLossMetric.Acquiring => "Эквайринг",
                        ProfitAndLossMetric.WbPromotion => "Всего продвижение",
                        ProfitAndLossMetric.Storage => "Услуги размещения",
                        ProfitAndLossMetric.OtherWbDeductions => "Прочие начисления",
                        ProfitAndLossMetric.DamageCompensation => "Компенсации",
                        ProfitAndLossMetric.UnreconciledDeductions => "Прочие корректировки Ozon",
                        ProfitAndLossMetric.Payout => "К оплате на Р/С",
                        _ => Title(definition.Metric)
                    }
                })
                .ToArray()
        };

    private static ProfitAndLossSectionView Section(
        string title, ProfitAndLossStatement statement,
        params ProfitAndLossRowDefinition[] rows) =>
        Section(title, statement, [], rows);

    /// <summary>
    /// Definition rows are filtered by IsVisible and built first; extra rows are appended
    /// unfiltered, so a zero expense category still shows.
    /// </summary>
    private static ProfitAndLossSectionView Section(
        string title, ProfitAndLossStatement statement,
        IReadOnlyList<ProfitAndLossRowView> extraRows,
        params ProfitAndLossRowDefinition[] rows)
    {
        var section = new ProfitAndLossSectionView { Title = title };
        var sectionRows = new List<ProfitAndLossRowView>(rows
            .Where(row => IsVisible(statement, row))
            .Select(row => Row(statement[row.Metric], row)));
        sectionRows.AddRange(extraRows);
        section = section with { Rows = sectionRows };
        return section;
    }

    private static bool IsVisible(
        ProfitAndLossStatement statement, ProfitAndLossRowDefinition definition)
    {
        // Only Optional definitions hide. The threshold is one kopeck in either period, so current
        // 0 with previous 0.50 stays visible.
        if (!definition.HideWhenZero)
            return true;
        var value = statement[definition.Metric];
        return Math.Abs(value.Current) >= 0.01m || Math.Abs(value.Previous) >= 0.01m;
    }

    private static IReadOnlyList<ProfitAndLossRowView> ExpenseCategoryRows(
        ProfitAndLossStatement statement, ProfitAndLossDataResult result)
    {
        var revenue = statement[ProfitAndLossMetric.Revenue];
        // The lookup ignores case under the current culture, so "Аренда" and "аренда" pair up. A
        // duplicate category in the previous breakdown makes ToDictionary throw.
        var previous = result.PreviousExternalExpenseBreakdown.ToDictionary(item => item.Category,
            item => item.Amount, StringComparer.CurrentCultureIgnoreCase);
        var rows = new List<ProfitAndLossRowView>();
        foreach (var item in result.CurrentExternalExpenseBreakdown)
        {
            // Removing the match pairs each current category with its previous amount and leaves
            // only previous-only categories. A missing match yields 0, and a repeated current
            // category gets 0 the second time.
            previous.Remove(item.Category, out var previousAmount);
            rows.Add(ExpenseCategoryRow(item.Category, item.Amount, previousAmount, revenue));
        }

        // Categories that existed only in the previous period are appended with current 0, largest
        // previous amount first. For example, current {Rent 100} and previous {rent 80, Ads 50}
        // give Rent 100/80, then Ads 0/50.
        foreach (var item in previous.OrderByDescending(item => item.Value))
            rows.Add(ExpenseCategoryRow(item.Key, 0m, item.Value, revenue));
        return rows;
    }

    private static ProfitAndLossRowView ExpenseCategoryRow(
        string category, decimal current, decimal previous,
        ProfitAndLossValue revenue)
    {
        // Share of sales is left null when revenue is zero, which Row shows as a dash. Otherwise 5
        // 000 of 100 000 revenue gives 0.05, shown as 5.0 %.
        var value = new ProfitAndLossValue
        {
            Metric = ProfitAndLossMetric.OtherExternalExpenses,
            Unit = ProfitAndLossUnit.Rubles,
            Current = current,
            Previous = previous,
            CurrentShareOfSales = revenue.Current == 0m ? null : current / revenue.Current,
            PreviousShareOfSales = revenue.Previous == 0m ? null : previous / revenue.Previous
        };
        // Built as a Detail row, so it is italic at indent 2; the category name replaces the
        // generic metric title.
        return Row(value, Detail(ProfitAndLossMetric.OtherExternalExpenses)) with
        {
            Title = category
        };
    }

    private static ProfitAndLossRowDefinition Root(ProfitAndLossMetric metric) =>
        new(metric, 0, true, false);

    private static ProfitAndLossRowDefinition Child(ProfitAndLossMetric metric) =>
        new(metric, 1, false, false);

    private static ProfitAndLossRowDefinition Detail(ProfitAndLossMetric metric) =>
        new(metric, 2, false, true);

    /// <summary>
    /// TitleMargin is 22 units per indent level, so a Detail row is shifted by 44. When either
    /// period is missing, the change text is empty and the signal is neutral, so no trend is drawn
    /// from a value that has no price.
    /// </summary>
    private static ProfitAndLossRowView Row(ProfitAndLossValue value, ProfitAndLossRowDefinition definition) =>
        new()
        {
            Title = Title(value.Metric),
            IndentLevel = definition.IndentLevel,
            TitleMargin = new Microsoft.UI.Xaml.Thickness(definition.IndentLevel * 22, 0, 0, 0),
            TitleFontWeight = definition.IsPrimary
                ? Microsoft.UI.Text.FontWeights.SemiBold
                : Microsoft.UI.Text.FontWeights.Normal,
            TitleFontStyle = definition.IsItalic ? FontStyle.Italic : FontStyle.Normal,
            UnitText = UnitCaption(value.Unit),
            CurrentValue = ExportValue(value.Unit, value.Current),
            PreviousValue = ExportValue(value.Unit, value.Previous),
            CurrentMissing = value.CurrentMissing,
            PreviousMissing = value.PreviousMissing,
            CurrentText = value.CurrentMissing ? "нет цены" : Format(value, value.Current),
            PreviousText = value.PreviousMissing ? "нет цены" : Format(value, value.Previous),
            ChangeText = value.CurrentMissing || value.PreviousMissing ? "" : Change(value),
            ChangeSignal = value.CurrentMissing || value.PreviousMissing
                ? TableValueSignal.Neutral
                : ProfitAndLossTrendPolicy.Assess(value) switch
                {
                    ProfitAndLossTrend.Improved => TableValueSignal.Positive,
                    ProfitAndLossTrend.Worsened => TableValueSignal.Negative,
                    _ => TableValueSignal.Neutral
                },
            ShareText = value.CurrentMissing || value.CurrentShareOfSales is not { } share
                ? "—"
                : Percent(share)
        };

    /// <summary>
    /// The fifth argument sets HideWhenZero; this is the only factory that sets it.
    /// </summary>
    private static ProfitAndLossRowDefinition Optional(ProfitAndLossMetric metric) =>
        new(metric, 1, false, false, true);

    /// <summary>
    /// Returns an empty string when the previous value is zero, which avoids division by zero and
    /// shows no change at all.
    /// </summary>
    private static string Change(ProfitAndLossValue value)
    {
        if (value.Previous == 0m)
            return "";
        if (value.Unit == ProfitAndLossUnit.Percent)
        {
            // Percent metrics are stored as fractions and compared in percentage points: 0.12 to
            // 0.15 gives +3.0 п.п.
            var pointDelta = value.Current - value.Previous;
            return pointDelta == 0m
                ? "" : $"{Sign(pointDelta)}{Math.Abs(pointDelta) * 100m:N1} п.п.";
        }

        // Смена знака меняет смысл показателя: прибыль была -19,48 ₽, стала
        // 104,69 ₽ — это улучшение, но не -639,6 %.
        if (value.Previous < 0m && value.Current > 0m ||
            value.Previous > 0m && value.Current < 0m)
            return value.Current > value.Previous ? "▲" : "▼";

        // The denominator uses the absolute previous value, so direction survives negative bases:
        // -100 to -50 gives +50 %, and 200 to 150 gives −25 %.
        var delta = (value.Current - value.Previous) / Math.Abs(value.Previous);
        return delta == 0m ? "" : $"{Sign(delta)}{Math.Abs(delta):P1}";
    }

    /// <summary>
    /// Uses the typographic minus sign. Zero never reaches here, because both callers return early
    /// on a zero delta.
    /// </summary>
    private static string Sign(decimal delta) => delta > 0m ? "+" : "−";

    private static string Format(ProfitAndLossValue value) =>
        value.CurrentMissing ? "нет цены" : Format(value, value.Current);

    /// <summary>
    /// Pieces use whole numbers with "шт", percent goes through Percent, and every other unit is
    /// formatted as rubles.
    /// </summary>
    private static string Format(ProfitAndLossValue value, decimal amount) =>
        value.Unit switch
        {
            ProfitAndLossUnit.Percent => Percent(amount),
            ProfitAndLossUnit.Pieces => amount.ToString("N0", CultureInfo.CurrentCulture) + " шт",
            _ => Money(amount)
        };

    /// <summary>
    /// Percent fractions are multiplied by 100 for the spreadsheet, so 0.125 exports as 12.5; other
    /// units pass through unchanged.
    /// </summary>
    private static decimal ExportValue(ProfitAndLossUnit unit, decimal amount) =>
        unit == ProfitAndLossUnit.Percent ? amount * 100m : amount;

    private static string UnitCaption(ProfitAndLossUnit unit) => unit switch
    {
        ProfitAndLossUnit.Percent => "%",
        ProfitAndLossUnit.Pieces => "шт",
        _ => "₽"
    };

    /// <summary>
    /// Two decimals with current-culture group separators, followed by the ruble sign.
    /// </summary>
    private static string Money(decimal value) =>
        value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";

    /// <summary>
    /// The P1 format multiplies by 100, so inputs are fractions: 0.125 shows as 12.5 % in the
    /// current culture's style.
    /// </summary>
    private static string Percent(decimal value) =>
        value.ToString("P1", CultureInfo.CurrentCulture);

    /// <summary>
    /// Any metric without a caption here falls back to its enum name, so a new metric still shows
    /// up, just untranslated.
    /// </summary>
    private static string Title(ProfitAndLossMetric metric) => metric switch
    {
        ProfitAndLossMetric.Sales => "Продажи",
        ProfitAndLossMetric.Returns => "Возвраты",
        ProfitAndLossMetric.Revenue => "Выручка",
        ProfitAndLossMetric.AverageCheck => "Средний чек",
        ProfitAndLossMetric.MarketplaceDiscount => "Скидка маркетплейса (СПП)",
        ProfitAndLossMetric.MarketplaceDiscountRate => "СПП %",
        ProfitAndLossMetric.BuyoutRate => "Выкуп %",
        ProfitAndLossMetric.BuyerCashback => "Использованный покупателем CashBack",
        ProfitAndLossMetric.CashbackRate => "% Cashback",
        ProfitAndLossMetric.MarketplaceDeductions => "Все удержания маркетплейсов",
        ProfitAndLossMetric.MarketplaceDeductionsRate => "Все удержания маркетплейсов %",
        ProfitAndLossMetric.Commission => "Комиссия, руб.",
        ProfitAndLossMetric.CommissionRate => "Комиссия, %",
        ProfitAndLossMetric.FactCommission => "Фактическая комиссия",
        ProfitAndLossMetric.NominalCommission => "Номинальная комиссия",
        ProfitAndLossMetric.MarketplaceReward => "Итоговое вознаграждение WB",
        ProfitAndLossMetric.Acquiring => "Эквайринг/рассрочка, руб.",
        ProfitAndLossMetric.AcquiringRate => "Эквайринг, %",
        ProfitAndLossMetric.Logistics => "Логистика",
        ProfitAndLossMetric.LogisticsRate => "Логистика, %",
        ProfitAndLossMetric.Storage => "Хранение, руб.",
        ProfitAndLossMetric.StorageRate => "Хранение, %",
        ProfitAndLossMetric.Acceptance => "Платная приёмка",
        ProfitAndLossMetric.AcceptanceRate => "Платная приёмка, %",
        ProfitAndLossMetric.OtherDeductions => "Прочие удержания, руб.",
        ProfitAndLossMetric.OtherDeductionsRate => "Прочие удержания, %",
        ProfitAndLossMetric.Penalties => "Штрафы",
        ProfitAndLossMetric.RewardCorrections => "Корректировка Вознаграждения WB",
        ProfitAndLossMetric.WbPromotion => "Продвижение на площадке",
        ProfitAndLossMetric.UnreconciledDeductions => "Прочие корректировки маркетплейса",
        ProfitAndLossMetric.Transit => "Транзит",
        ProfitAndLossMetric.SupplyChange => "Изменение условий поставки",
        ProfitAndLossMetric.Jam => "Подписка «Джем»",
        ProfitAndLossMetric.Utilization => "Утилизация",
        ProfitAndLossMetric.ReviewWriteoff => "Списание за отзыв",
        ProfitAndLossMetric.OtherWbDeductions => "Другие удержания",
        ProfitAndLossMetric.CompensationWithPoints => "Компенсация с баллами",
        ProfitAndLossMetric.CompensationWithoutPoints => "Компенсация без баллов",
        ProfitAndLossMetric.DefectCompensation => "Компенсация брака",
        ProfitAndLossMetric.DamageCompensation => "Компенсация ущерба",
        ProfitAndLossMetric.AccruedCashback => "Начисленный Cashback",
        ProfitAndLossMetric.LoyaltyCommission => "Комиссия за ПЛ",
        ProfitAndLossMetric.LoyaltyProgramRate => "Стоимость ПЛ в % от выр.",
        ProfitAndLossMetric.LoyaltyParticipation => "Стоимость ПЛ всего",
        ProfitAndLossMetric.PaymentSchedule => "Разовое изменение срока вывода ДС",
        ProfitAndLossMetric.Payout => "Оплата на Р/С",
        ProfitAndLossMetric.CostOfGoods => "Себестоимость, руб.",
        ProfitAndLossMetric.CostRate => "Себестоимость, %",
        ProfitAndLossMetric.GrossProfit => "Валовая прибыль после удержаний",
        ProfitAndLossMetric.ProfitWithoutOperatingExpenses => "Прибыль без операционных расходов",
        ProfitAndLossMetric.MarginWithoutOperatingExpenses => "Маржинальность без операционных расходов",
        ProfitAndLossMetric.Advertising => "Реклама",
        ProfitAndLossMetric.OtherExternalExpenses => "Прочие внешние расходы",
        ProfitAndLossMetric.OperatingExpenses => "Всего внешних расходов",
        ProfitAndLossMetric.ProfitBeforeTax => "Прибыль до налога",
        ProfitAndLossMetric.TaxBase => "Налоговая база",
        ProfitAndLossMetric.Vat => "НДС",
        ProfitAndLossMetric.Usn => "Налог УСН/АУСН",
        ProfitAndLossMetric.Tax => "Налог, руб.",
        ProfitAndLossMetric.TaxRate => "Налоги в % от выр.",
        ProfitAndLossMetric.ExternalExpensesRate => "Внешние расходы, %",
        ProfitAndLossMetric.NetProfit => "Чистая прибыль",
        ProfitAndLossMetric.Margin => "Маржинальность по прибыли (%)",
        ProfitAndLossMetric.Roi => "ROI (%)",
        ProfitAndLossMetric.AverageProfitPerUnit => "Средняя прибыль на 1 шт.",
        ProfitAndLossMetric.AverageLogisticsPerUnit => "Средняя стоимость логистики на 1 шт.",
        _ => metric.ToString()
    };

    private void RefreshStoreOptions()
    {
        // Remembers the selected store by id so the choice survives a rebuild if that store is
        // still in the filtered list.
        var selectedId = _selectedStore?.StoreId ?? "";
        var marketplace = SelectedMarketplace();
        // Only Wildberries and Ozon stores are offered, narrowed by the marketplace filter and
        // sorted by name ignoring case.
        var stores = _storeProvider()
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .Where(store => !marketplace.HasValue || store.Marketplace == marketplace.Value)
            .OrderBy(store => store.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        StoreOptions.Clear();
        // An entry with an empty id stands for all stores; SelectedStores treats an empty id as no
        // store restriction.
        StoreOptions.Add(new ProfitAndLossStoreOption("", "Все магазины"));
        foreach (var store in stores)
            StoreOptions.Add(new ProfitAndLossStoreOption(store.Id,
                store.Name + " · " + store.MarketplaceText));
        // Falls back to the all-stores entry when the previous store is no longer listed, for
        // example after switching the marketplace filter.
        SelectedStore = StoreOptions.FirstOrDefault(option =>
            string.Equals(option.StoreId, selectedId, StringComparison.Ordinal)) ?? StoreOptions[0];
    }

    /// <summary>
    /// Applies the same marketplace and kind filters as the picker, plus the chosen store id. An
    /// empty array makes LoadAsync report that the filter has no stores.
    /// </summary>
    private StoreProfile[] SelectedStores()
    {
        var marketplace = SelectedMarketplace();
        var storeId = SelectedStore?.StoreId ?? "";
        return _storeProvider()
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .Where(store => !marketplace.HasValue || store.Marketplace == marketplace.Value)
            .Where(store => storeId.Length == 0 || store.Id == storeId)
            .ToArray();
    }

    private MarketplaceKind? SelectedMarketplace() => MarketplaceFilterIndex switch
    {
        1 => MarketplaceKind.Wildberries,
        2 => MarketplaceKind.Ozon,
        _ => null
    };

    /// <summary>
    /// Times of day are dropped and both ends are inclusive. 1–31 January (30 days apart) passes,
    /// while 1 January–1 February (31 apart) is rejected as longer than 31 days.
    /// </summary>
    private (DateOnly From, DateOnly To) ValidatePeriod()
    {
        if (DateFrom is not { } from || DateTo is not { } to)
            throw new InvalidOperationException("Выберите период.");
        var dateFrom = DateOnly.FromDateTime(from.Date);
        var dateTo = DateOnly.FromDateTime(to.Date);
        if (dateFrom > dateTo)
            throw new InvalidOperationException("Начало периода позже окончания.");
        if (dateTo.DayNumber - dateFrom.DayNumber > 30)
            throw new InvalidOperationException("Для одного P&L выберите период не больше 31 дня.");
        return (dateFrom, dateTo);
    }

    private void DataService_Changed(
        object? sender, ProfitAndLossDataChangedEventArgs args)
    {
        // Events for unknown stores or for dates outside the window checked by IsSelectedPeriod
        // are ignored before anything is posted.
        if (_disposed || !IsSelectedPeriod(args))
            return;
        // The queueing is posted to the captured context, and disposal is checked again inside
        // because the posted callback runs later.
        _uiContext?.Post(_ =>
        {
            if (_disposed)
                return;
            _synchronizationReloadDebounce.Queue();
        }, null);
    }

    private void ReloadAfterSynchronization()
    {
        if (_disposed)
            return;
        // A reload during a running load is only flagged; LoadAsync's finally block queues it
        // again once the flag is seen.
        if (IsBusy)
        {
            _reloadAfterSynchronization = true;
            return;
        }
        // Started without awaiting; LoadAsync turns its own failures into status text.
        _ = LoadAsync();
    }

    /// <summary>
    /// Accepts a change overlapping the selected period, the equal-length period just before it,
    /// and the whole months around them. For 10–23 March (14 days) the previous period is 24
    /// February–9 March, so changes from 1 February to 31 March count.
    /// </summary>
    private bool IsSelectedPeriod(ProfitAndLossDataChangedEventArgs args)
    {
        if (!_storeProvider().Any(store => store.Id == args.StoreId))
            return false;
        if (DateFrom is not { } from || DateTo is not { } to)
            return false;
        var selectedFrom = DateOnly.FromDateTime(from.Date);
        var selectedTo = DateOnly.FromDateTime(to.Date);
        var dayCount = selectedTo.DayNumber - selectedFrom.DayNumber + 1;
        var previousTo = selectedFrom.AddDays(-1);
        var previousFrom = previousTo.AddDays(-(dayCount - 1));
        var rangeFrom = new DateOnly(previousFrom.Year, previousFrom.Month, 1);
        var rangeTo = new DateOnly(selectedTo.Year, selectedTo.Month, 1)
            .AddMonths(1)
            .AddDays(-1);
        // Inclusive overlap test: a change touching just the first or last day of the range still
        // triggers a reload.
        return args.From <= rangeTo && args.To >= rangeFrom;
    }

    /// <summary>
    /// Clears and refills the same instance, so bindings stay attached and receive a reset followed
    /// by one add per item.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> values)
    {
        target.Clear();
        foreach (var value in values)
            target.Add(value);
    }

    private bool SetField<T>(
        ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false and raises nothing when the value is equal, which lets setters run
        // dependent updates only on a real change.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A second call does nothing. It stops the debouncer, unsubscribes from the service, cancels
    /// any running load and disposes the data service, which this view model therefore owns.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _synchronizationReloadDebounce.Dispose();
        _dataService.Changed -= DataService_Changed;
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _dataService.Dispose();
    }

    /// <summary>
    /// Layout of one row: the metric to read, the indent level, bold or normal, italic or normal,
    /// and whether the row hides when both periods are near zero.
    /// </summary>
    private sealed record ProfitAndLossRowDefinition(
        ProfitAndLossMetric Metric,
        int IndentLevel,
        bool IsPrimary,
        bool IsItalic,
        bool HideWhenZero = false);
}
