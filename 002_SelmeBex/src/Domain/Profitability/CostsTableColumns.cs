/*
 * Defines string keys and column catalogs for four cost-management grids: products, supply list,
 * supply lines and external expenses, along with a record holding per-SKU supply costs. Each
 * catalog is a static property built once when the type is first used, from Column calls that fill
 * a TableColumnDefinition. Every column comes out visible by default, and width limits, freezing,
 * filtering and value kind are set by position in each call. The key constants are public so other
 * code can refer to these columns by the same strings.
 */
using SelmeBex.Domain.Tables;

namespace SelmeBex.Domain.Profitability;

/// <summary>
/// Positional record, so two lines with the same supply, SKU and costs compare as equal; costs are
/// per unit of that SKU within the supply.
/// </summary>
public sealed record OzonSupplyCostLine(long SupplyId, long Sku, decimal UnitCost, decimal FulfillmentCost);

/// <summary>
/// Canonical field lists for cost-management grids.
/// </summary>
public static class CostsTableColumns
{
    /// <summary>
    /// Section keys name the four grids, and the column keys below are grouped by the grid they
    /// belong to.
    /// </summary>
    public const string ProductsSectionKey = "costs.products";
    public const string SupplyListSectionKey = "costs.supply_list";
    public const string SupplySectionKey = "costs.supplies";
    public const string ExternalSectionKey = "costs.external";

    public const string ProductTitleKey = "costs_product_title";
    public const string ProductUnitCostKey = "costs_product_unit_cost";
    public const string ProductFulfillmentKey = "costs_product_fulfillment";

    public const string BarcodeSizeKey = "costs_barcode_size";
    public const string BarcodeUnitCostKey = "costs_barcode_unit_cost";
    public const string BarcodeFulfillmentKey = "costs_barcode_fulfillment";
    public const string BarcodeBlankKey = "costs_barcode_blank";

    public const string SupplyListNumberKey = "costs_supply_list_number";
    public const string SupplyListFactDateKey = "costs_supply_list_fact_date";
    public const string SupplyListCreateDateKey = "costs_supply_list_create_date";
    public const string SupplyListWarehouseKey = "costs_supply_list_warehouse";
    public const string SupplyListQuantityKey = "costs_supply_list_quantity";
    public const string SupplyListCostsKey = "costs_supply_list_costs";

    public const string SupplyProductKey = "costs_supply_product";
    public const string SupplyBarcodeKey = "costs_supply_barcode";
    public const string SupplySizeKey = "costs_supply_size";
    public const string SupplyQuantityKey = "costs_supply_quantity";
    public const string SupplyUnitCostKey = "costs_supply_unit_cost";
    public const string SupplyFulfillmentKey = "costs_supply_fulfillment";

    public const string ExpenseYearKey = "costs_expense_year";
    public const string ExpenseMonthKey = "costs_expense_month";
    public const string ExpenseArticleKey = "costs_expense_article";
    public const string ExpenseStoresKey = "costs_expense_stores";
    public const string ExpenseCategoryKey = "costs_expense_category";
    public const string ExpenseAmountKey = "costs_expense_amount";
    public const string ExpenseSelfBuyoutUnitsKey = "costs_expense_self_buyout_units";

    public const string ExpenseWbSridKey = "costs_expense_wb_srid";

    /// <summary>
    /// Defaults are min width 70, max 420, filterable text; e.g. Column(key, "Товар", 320, true,
    /// 200, 520, false) gives width 320, frozen, limits 200 to 520, and no filter.
    /// </summary>
    private static TableColumnDefinition Column(
        string key,
        string displayName,
        double width,
        bool frozen = false,
        double minWidth = 70,
        double maxWidth = 420,
        bool filterable = true,
        TableValueKind valueKind = TableValueKind.Text)
        => new()
        {
            Key = key,
            DisplayName = displayName,
            ValueKind = valueKind,
            DefaultWidth = width,
            IsVisibleByDefault = true,
            IsFrozenByDefault = frozen,
            MinWidth = minWidth,
            MaxWidth = maxWidth,
            IsFilterable = filterable
        };

    /// <summary>
    /// As in SupplyList and Supplies, the leading title column is frozen and excluded from
    /// filtering, while the cost columns use the Money value kind.
    /// </summary>
    public static TableColumnCatalog Products { get; } = new([
        Column(ProductTitleKey, "Товар", 320, true, 200, 520, false),
        Column(ProductUnitCostKey, "Закупка, ₽", 150, false, 70, 420, true, TableValueKind.Money),
        Column(ProductFulfillmentKey, "Фулфилмент, ₽", 150, false, 70, 420, true, TableValueKind.Money)
    ]);

    public static TableColumnCatalog SupplyList { get; } = new([
        Column(SupplyListNumberKey, "Поставка", 230, true, 180, 420, false),
        Column(SupplyListFactDateKey, "Принята", 150, false, 120, 420),
        Column(SupplyListCreateDateKey, "Создана", 150, false, 120, 420),
        Column(SupplyListWarehouseKey, "Склад", 240, false, 140, 420),
        Column(SupplyListQuantityKey, "Принято, шт", 150, false, 110, 420, true, TableValueKind.Quantity),
        Column(SupplyListCostsKey, "Себестоимость", 200, false, 150, 420)
    ]);

    public static TableColumnCatalog Supplies { get; } = new([
        Column(SupplyProductKey, "Товар", 320, true, 200, 520, false),
        Column(SupplySizeKey, "Размер", 140, false, 100, 420),
        Column(SupplyBarcodeKey, "Баркод", 175, false, 130, 420),
        Column(SupplyQuantityKey, "Принято, шт", 140, false, 110, 420, true, TableValueKind.Quantity),
        Column(SupplyUnitCostKey, "Закупка, ₽", 150, false, 110, 420, true, TableValueKind.Money),
        Column(SupplyFulfillmentKey, "Фулфилмент, ₽", 150, false, 130, 420, true, TableValueKind.Money)
    ]);

    /// <summary>
    /// Here the frozen Year column stays filterable, and Month passes only a minimum width, so it
    /// keeps the default maximum of 420.
    /// </summary>
    public static TableColumnCatalog External { get; } = new([
        Column(ExpenseYearKey, "Год", 140, true, 128, 200),
        Column(ExpenseMonthKey, "Месяц", 150, false, 120),
        Column(ExpenseArticleKey, "Товары", 240, false, 150, 480),
        Column(ExpenseStoresKey, "Магазины", 200, false, 140, 420),
        Column(ExpenseCategoryKey, "Категория", 200, false, 150, 420),
        Column(ExpenseAmountKey, "Сумма, ₽", 170, false, 110, 420, true, TableValueKind.Money),
        Column(ExpenseSelfBuyoutUnitsKey, "Самовыкуп, шт.", 150, false, 120, 420, true, TableValueKind.Quantity)
    ]);
}
