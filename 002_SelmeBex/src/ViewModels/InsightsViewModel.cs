/*
 * Holds the state of an analytics screen built on two other view models. InitializeAsync loads
 * saved product events and custom metric definitions once through the data service.
 * EvaluateMetrics then runs each metric formula against each product row of the operational view
 * model, with profit, revenue and cost summed per nmID from the profitability view model.
 * ExportAsync writes the non-empty tables to a workbook through the workbook service. Because
 * CanExport is computed from collection counts, each method that changes those collections also
 * raises its change notification.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;
using SelmeBex.Services;

namespace SelmeBex.ViewModels;

public sealed class InsightsViewModel : INotifyPropertyChanged
{
    private readonly OperationalViewModel _operationalViewModel;
    private readonly ProfitabilityViewModel _profitabilityViewModel;
    private readonly InsightsDataService _dataService;
    private readonly SupplyWorkbookService _workbookService;
    /// <summary>
    /// One evaluator instance is reused for every metric and product pair.
    /// </summary>
    private readonly MetricExpressionEvaluator _evaluator = new();
    /// <summary>
    /// Stays an empty object until InitializeAsync replaces it with the loaded data.
    /// </summary>
    private InsightsData _data = new();
    private bool _initialized;
    private string _status = "Загрузка аналитических данных…";
    private bool _isExporting;
    public ObservableCollection<ProductEvent> Events { get; } = [];
    public ObservableCollection<CustomMetricDefinition> Metrics { get; } = [];
    /// <summary>
    /// Rebuilt from scratch on each EvaluateMetrics call, with one row per metric and product whose
    /// formula evaluated without an exception.
    /// </summary>
    public ObservableCollection<CustomMetricResultRow> MetricResults { get; } = [];
    private DateTimeOffset? _eventDate = DateTimeOffset.Now;

    public InsightsViewModel(OperationalViewModel operationalViewModel, ProfitabilityViewModel profitabilityViewModel,
        InsightsDataService dataService, SupplyWorkbookService workbookService)
    {
        _operationalViewModel = operationalViewModel;
        _profitabilityViewModel = profitabilityViewModel;
        _dataService = dataService;
        _workbookService = workbookService;
    }

    /// <summary>
    /// Exposes the operational view model's own collection, so product counts here follow that view
    /// model's refreshes.
    /// </summary>
    public ObservableCollection<OperationalProductRow> Products => _operationalViewModel.Items;
    public string Status { get => _status; private set => SetField(ref _status, value); }
    public bool IsExporting
    {
        get => _isExporting;
        private set
        {
            // CanExport depends on this flag but has no backing field, so its notification is
            // raised by hand only when the flag actually changes.
            if (SetField(ref _isExporting, value)) OnPropertyChanged(nameof(CanExport));
        }
    }
    public bool CanExport => !IsExporting && (Products.Count > 0 || Events.Count > 0 || MetricResults.Count > 0);

    public async Task InitializeAsync()
    {
        // Later calls return at once, so the data is loaded at most once per instance.
        if (_initialized) return;
        _data = await _dataService.LoadAsync();
        Replace(Events, SortEvents(_data.Events));
        Replace(Metrics, _data.Metrics);
        _initialized = true;
        // Runs after the flag is set, so metrics are evaluated against the freshly loaded
        // definitions.
        RefreshFromSources();
    }

    public void RefreshFromSources()
    {
        EvaluateMetrics();
        // With no products, metrics can still be defined but produce no result rows, which is what
        // the first message tells the user.
        Status = Products.Count == 0
            ? "Метрики можно создавать сейчас; для расчёта по товарам сначала обновите «Руку на пульсе»."
            : $"Аналитические данные обновлены по {Products.Count:N0} товарам.";
        // Raised here because the metric results and product count may have changed without any
        // property setter running.
        OnPropertyChanged(nameof(CanExport));
    }

    public async Task ExportAsync()
    {
        if (!CanExport)
        {
            Status = "Сначала загрузите данные для выгрузки.";
            return;
        }
        try
        {
            IsExporting = true;
            var sheets = new List<SupplyWorkbookService.WorkbookSheet>();
            // Products give two sheets: one summary row per product, and one row per product per
            // day.
            if (Products.Count > 0)
            {
                sheets.Add(new SupplyWorkbookService.WorkbookSheet("Рука на пульсе",
                    ["nmID", "Товар", "Артикул продавца", "Заказы", "Сумма заказов", "Выкупы", "Сумма выкупов",
                        "Открытия", "Корзины", "Избранное", "Остаток", "До клиента", "Возврат в пути", "Цена",
                        "Цена продавца", "Цена WB Клуб", "Оценка скидки WB"],
                    Products.Select(x => (object[])[x.NmIdText, x.DisplayName, x.VendorCode, x.Orders, x.OrderSum, x.Buyouts,
                        x.BuyoutSum, x.Opens, x.Carts, x.Wishlists, x.StockQuantity, x.InWayToClient, x.InWayFromClient,
                        x.Price, x.DiscountedPrice, x.ClubDiscountedPrice, x.MarketplaceDiscountRate]).ToArray()));
                sheets.Add(new SupplyWorkbookService.WorkbookSheet("Тепловая карта",
                    ["nmID", "Товар", "Дата", "Открытия", "Корзины", "Заказы", "Сумма заказов", "Выкупы"],
                    Products.SelectMany(product => product.Days.Select(day =>
                        (object[])[product.NmIdText, product.DisplayName, day.Date, day.OpenCount, day.CartCount,
                            day.OrderCount, day.OrderSum, day.BuyoutCount])).ToArray()));
            }
            if (Events.Count > 0)
            {
                sheets.Add(new SupplyWorkbookService.WorkbookSheet("События",
                    ["Дата", "nmID", "Товар", "Тип", "Комментарий", "Важное", "Автор"],
                    Events.Select(x => (object[])[x.OccurredAt.ToLocalTime(), x.NmIdText, x.ProductName,
                        x.EventType, x.Text, x.IsFavorite ? "Да" : "Нет", x.AuthorName]).ToArray()));
            }
            if (MetricResults.Count > 0)
            {
                sheets.Add(new SupplyWorkbookService.WorkbookSheet("Свои показатели",
                    ["Показатель", "Формула", "nmID", "Товар", "Значение"],
                    MetricResults.Select(x => (object[])[x.MetricName, x.Formula, x.NmIdText, x.ProductName, x.Value]).ToArray()));
            }
            // The returned file's Name is used only for the status message.
            var saved = await _workbookService.SaveCustomToDownloadsAsync("SytaBex_аналитика", sheets);
            Status = $"Выгрузка «{saved.Name}» сохранена в папку «Загрузки».";
        }
        catch (Exception error)
        {
            Status = $"Ошибка выгрузки: {error.Message}";
        }
        finally
        {
            // Runs on both success and failure, so the export button is re-enabled even after an
            // exception.
            IsExporting = false;
        }
    }

    private async Task SaveAndRefreshAsync(string message)
    {
        await _dataService.SaveAsync(_data);
        Replace(Events, SortEvents(_data.Events));
        Replace(Metrics, _data.Metrics);
        EvaluateMetrics();
        Status = message;
        OnPropertyChanged(nameof(CanExport));
    }

    /// <summary>
    /// Favourite events come first, and within each group the newest come first.
    /// </summary>
    private static IEnumerable<ProductEvent> SortEvents(IEnumerable<ProductEvent> source) =>
        source.OrderByDescending(x => x.IsFavorite).ThenByDescending(x => x.OccurredAt);
    private static string[] ParseProductIds(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in text.Split([',', ';', ' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (id.Length > 100) throw new FormatException($"Идентификатор «{id}» слишком длинный.");
            ids.Add(id.Trim());
        }
        return [.. ids.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)];
    }

    private void EvaluateMetrics()
    {
        // Sums barcode rows per nmID, skipping nmID 0 or below. For example, two rows for nmID 123
        // with profits 100 and 50 give Profit 150 for that product.
        var profitByNmId = _profitabilityViewModel.Items.SelectMany(x => x.BarcodeRows)
            .Where(x => x.NmId > 0).GroupBy(x => x.NmId)
            .ToDictionary(x => x.Key, x => new { Profit = x.Sum(y => y.Profit), Revenue = x.Sum(y => y.Revenue), Cost = x.Sum(y => y.CostOfGoods) });
        MetricResults.Clear();
        foreach (var metric in Metrics)
        {
            foreach (var product in Products)
            {
                // When the product has no profitability rows, economics stays null and the
                // fallbacks below apply.
                profitByNmId.TryGetValue(product.NmId, out var economics);
                // Starts from the catalog's dictionary built with zero, then overwrites the
                // product-specific entries.
                var variables = KnownVariables(0m);
                variables["orders"] = product.Orders;
                variables["order_sum"] = product.OrderSum;
                variables["buyouts"] = product.Buyouts;
                variables["buyout_sum"] = product.BuyoutSum;
                variables["opens"] = product.Opens;
                variables["carts"] = product.Carts;
                variables["wishlists"] = product.Wishlists;
                variables["stock"] = product.StockQuantity;
                variables["price"] = product.Price;
                variables["discount_price"] = product.DiscountedPrice;
                variables["spp"] = product.MarketplaceDiscountRate;
                variables["open_to_cart"] = product.OpenToCartRate;
                variables["cart_to_order"] = product.CartToOrderRate;
                variables["buyout_rate"] = product.BuyoutRate;
                // Prefers the summed profitability figure. Otherwise it uses the product's own
                // profit only if HasProfitData is set, and zero if not.
                variables["profit"] = economics?.Profit ?? (product.HasProfitData ? product.Profit : 0);
                variables["revenue"] = economics?.Revenue ?? product.BuyoutSum;
                variables["cost"] = economics?.Cost ?? 0;
                // Divides only after the zero check. For example, profit 150 and revenue 600 give
                // margin 0.25, and zero revenue gives 0.
                variables["margin"] = variables["revenue"] == 0 ? 0 : variables["profit"] / variables["revenue"];
                // With profit 150 and cost 300, roi is 0.5. Zero cost yields 0 instead of a
                // division error.
                variables["roi"] = variables["cost"] == 0 ? 0 : variables["profit"] / variables["cost"];
                // An exception from the formula or the row construction drops only that product's
                // row, and the remaining products and metrics are still evaluated.
                try
                {
                    MetricResults.Add(new CustomMetricResultRow
                    {
                        MetricId = metric.Id,
                        MetricName = metric.Name,
                        Formula = metric.Formula,
                        NmId = product.NmId,
                        ProductId = product.NmIdText,
                        ProductName = product.DisplayName,
                        Value = _evaluator.Evaluate(metric.Formula, variables)
                    });
                }
                catch
                {
                }
            }
        }
    }

    private static Dictionary<string, decimal> KnownVariables(decimal value) =>
        MetricVariableCatalog.Empty(value);

    /// <summary>
    /// Clears and refills in place, so bindings to the same collection instance see the new
    /// contents.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> collection, IEnumerable<T> values)
    {
        collection.Clear();
        foreach (var value in values) collection.Add(value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Returns true only when the value changed, which lets callers raise notifications for
    /// dependent properties.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// One evaluated metric value for one product, as shown in the results table and written to the
/// export.
/// </summary>
public sealed class CustomMetricResultRow
{
    public Guid MetricId { get; init; }
    public string MetricName { get; init; } = "";
    public string Formula { get; init; } = "";
    public int NmId { get; init; }
    public string ProductId { get; init; } = "";
    /// <summary>
    /// Falls back to the numeric nmID in invariant culture when no text identifier was set.
    /// </summary>
    public string NmIdText => string.IsNullOrWhiteSpace(ProductId)
        ? NmId.ToString(CultureInfo.InvariantCulture)
        : ProductId;
    public string ProductName { get; init; } = "";
    public decimal Value { get; init; }
    /// <summary>
    /// Formatted with two decimals in the current culture for display.
    /// </summary>
    public string ValueText => Value.ToString("N2", CultureInfo.CurrentCulture);
}
