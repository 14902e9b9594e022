/*
 * Defines the column catalog for the supply product table, stored under the section key
 * "excel.products". It has thirteen columns, each with a key constant, a Russian display name and
 * help text, a value kind and a default width. A key constant and the definition that uses it must
 * stay in step. The select and product columns are frozen and set explicit width limits. The other
 * columns set only a default width and leave the limits to TableColumnDefinition.
 */
using SelmeBex.Domain.Tables;

namespace SelmeBex.Domain.SupplyExcel;

/// <summary>
/// Seven columns are visible by default: select, product, orders per day, stock, days of stock,
/// recommendation and quantity. Sales, orders, buyout, both in-transit columns and supply cost
/// start hidden.
/// </summary>
public static class SupplyTableColumns
{
    /// <summary>
    /// These key strings differ from the product-data grid keys, whose product column is
    /// "supply_data_product".
    /// </summary>
    public const string SelectKey = "supply_select";
    public const string ProductKey = "supply_product";
    /// <summary>
    /// Per their help text, sales and orders change for analysis periods over 90 days with no
    /// stored order history: sales come from sales reports, and orders show a dash.
    /// </summary>
    public const string SalesKey = "supply_sales";
    public const string OrdersKey = "supply_orders";
    /// <summary>
    /// Per its help text, this is an average over the days the item was in stock, and it is
    /// estimated from sales and buyout share when order history is missing.
    /// </summary>
    public const string OrdersPerDayKey = "supply_orders_per_day";
    public const string BuyoutKey = "supply_buyout";
    public const string StockKey = "supply_stock";
    /// <summary>
    /// Per its help text, returns in transit are left out of this figure.
    /// </summary>
    public const string DaysOfStockKey = "supply_days_of_stock";
    /// <summary>
    /// The help text of these two in-transit columns describes Ozon order and return states.
    /// </summary>
    public const string InWayToClientKey = "supply_in_way_to_client";
    public const string InWayFromClientKey = "supply_in_way_from_client";
    public const string RecommendationKey = "supply_recommendation";
    /// <summary>
    /// Per its help text, the quantity is typed into the cell and split across sizes in proportion
    /// to the recommendation.
    /// </summary>
    public const string QuantityKey = "supply_quantity";
    /// <summary>
    /// Per its help text, this is the quantity to supply times the unit cost from the data
    /// template, shown as money.
    /// </summary>
    public const string SupplyCostKey = "supply_cost";
    /// <summary>
    /// This section key is fixed, unlike the per-sheet keys built by
    /// SupplyProductDataTableColumns.SectionKey.
    /// </summary>
    public const string SectionKey = "excel.products";

    /// <summary>
    /// Each entry takes its Key from a constant above, so code that looks up a column uses the same
    /// string as the catalog.
    /// </summary>
    public static TableColumnCatalog Catalog { get; } = new(
    [
        new TableColumnDefinition
        {
            // The select column has an empty display name, a width range of 44 to 60 and no
            // filter, and it stays frozen; its help text says the selected rows feed the Excel
            // export.
            Key = SelectKey,
            DisplayName = "",
            Description =
                "Отметьте товары и размеры, которые нужно включить в отгрузку. Из выбранных строк можно сформировать Excel для одного, исключим поставки складов.",
            ValueKind = TableValueKind.Text,
            DefaultWidth = 44,
            IsVisibleByDefault = true,
            IsFrozenByDefault = true,
            MinWidth = 44,
            MaxWidth = 60,
            IsFilterable = false
        },
        new TableColumnDefinition
        {
            Key = ProductKey,
            DisplayName = "Товар",
            Description = "Фото, название и число строк размеров и складов.",
            ValueKind = TableValueKind.Text,
            DefaultWidth = 360,
            IsVisibleByDefault = true,
            IsFrozenByDefault = true,
            MinWidth = 180,
            MaxWidth = 520,
            IsFilterable = true
        },
        new TableColumnDefinition
        {
            Key = SalesKey,
            DisplayName = "Продажи",
            Description = "Сколько единиц товара выкупили за период анализа. За периоды старше 90 дней без сохранённой истории заказов — по отчётам о продажах.",
            ValueKind = TableValueKind.Quantity,
            DefaultWidth = 100,
            IsVisibleByDefault = false,
            IsFilterable = true
        },
        new TableColumnDefinition
        {
            Key = OrdersKey,
            DisplayName = "Заказы",
            Description = "Сколько единиц товара заказали за период анализа. За периоды старше 90 дней без сохранённой истории заказов показывается прочерк.",
            ValueKind = TableValueKind.Quantity,
            DefaultWidth = 95,
            IsVisibleByDefault = false,
            IsFilterable = true
        },
        new TableColumnDefinition
        {
            Key = OrdersPerDayKey,
            DisplayName = "Заказы/день",
            Description = "Среднее число заказов в день, пока товар был в наличии. За периоды старше 90 дней без истории заказов число заказов оценивается по продажам и доле выкупа.",
            ValueKind = TableValueKind.Quantity,
            DefaultWidth = 110,
            IsVisibleByDefault = true,
            IsFilterable = true
        },
        new TableColumnDefinition
        {
            Key = BuyoutKey,
            DisplayName = "Выкуп",
            Description = "Доля заказанных товаров, которые покупатели выкупили за период анализа.",
            ValueKind = TableValueKind.Percent,
            DefaultWidth = 90,
            IsVisibleByDefault = false,
            IsFilterable = true
        },
        new TableColumnDefinition
        {
            Key = StockKey,
            DisplayName = "Остаток",
            Description = "Остаток товара на складах по всем размерам.",
            ValueKind = TableValueKind.Quantity,
            DefaultWidth = 92,
            IsVisibleByDefault = true,
            IsFilterable = true
        },
        new TableColumnDefinition
        {
            Key = DaysOfStockKey,
            DisplayName = "Хватит дней",
            Description = "На сколько дней хватит товара, который сейчас лежит на складах, при текущем темпе продаж. Возвраты в пути не входят в расчёт.",
            ValueKind = TableValueKind.Quantity,
            DefaultWidth = 105,
            IsVisibleByDefault = true,
            IsFilterable = true
        },
        new TableColumnDefinition
        {
            Key = InWayToClientKey,
            DisplayName = "К клиенту",
            Description = "Единицы в пути к клиенту. У Ozon — заказы FBO и FBS, ещё не доставленные и не отменённые.",
            ValueKind = TableValueKind.Quantity,
            DefaultWidth = 100,
            IsVisibleByDefault = false,
            IsFilterable = true
        },
        new TableColumnDefinition
        {
            Key = InWayFromClientKey,
            DisplayName = "От клиента",
            Description = "Возвраты от клиента: FBO в логистике Ozon, FBS и rFBS в пути или на пункте возврата до получения продавцом.",
            ValueKind = TableValueKind.Quantity,
            DefaultWidth = 100,
            IsVisibleByDefault = false,
            IsFilterable = true
        },
        new TableColumnDefinition
        {
            Key = RecommendationKey,
            DisplayName = "Рекомендация",
            Description = "Сколько единиц нужно довезти с учётом спроса, остатков и срока поставки.",
            ValueKind = TableValueKind.Quantity,
            DefaultWidth = 140,
            IsVisibleByDefault = true,
            IsFilterable = true
        },
        new TableColumnDefinition
        {
            Key = QuantityKey,
            DisplayName = "К поставке",
            Description = "Сколько единиц вы решили отгрузить: вводится прямо здесь и распределяется по размерам пропорционально рекомендации.",
            ValueKind = TableValueKind.Quantity,
            DefaultWidth = 120,
            IsVisibleByDefault = true,
            IsFilterable = true
        },
        new TableColumnDefinition
        {
            Key = SupplyCostKey,
            DisplayName = "Себестоимость поставки",
            Description = "Себестоимость отгрузки: «К поставке» × себестоимость единицы из шаблона данных.",
            ValueKind = TableValueKind.Money,
            DefaultWidth = 130,
            IsVisibleByDefault = false,
            IsFilterable = true
        }
    ]);
}
