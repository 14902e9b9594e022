/*
 * Describes per-product supply spreadsheet metadata and builds the column layout for the supply
 * workbook. Create supplies fixed defaults for the "fulfillment" and "buyer" sheets, and
 * CreateForCustomSheet derives a layout for any other sheet from the fulfillment defaults. Merge
 * overlays saved user settings on these defaults, matching them by sheet and field. It also
 * refreshes titles still holding a legacy default and appends saved custom-field columns
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace SelmeBex.Domain.SupplyExcel;

/// <summary>
/// Spreadsheet-side data kept for one product, keyed by store, marketplace and marketplace product
/// id, alongside the barcode.
/// </summary>
public sealed record SupplyProductExcelMetadata
{
    public required string StoreId { get; init; }
    public required string Marketplace { get; init; }
    public required string MarketplaceProductId { get; init; }
    public required string Barcode { get; init; }
    public string LabelText { get; init; } = "";
    public string SupplierName { get; init; } = "";
    public string ProductModel { get; init; } = "";
    public decimal SupplierPrice { get; init; }
    public string SupplierUrl { get; init; } = "";
    public string Note { get; init; } = "";
    public string FulfillmentTask { get; init; } = "";
    public string Gtin { get; init; } = "";
    /// <summary>
    /// Defaults to one shared empty ordinal-keyed instance rather than a new dictionary per record.
    /// </summary>
    public IReadOnlyDictionary<string, string> CustomValues { get; init; } = SupplyCustomValues.Empty;
    public DateTimeOffset UpdatedAt { get; init; }
}

public static class SupplyCustomValues
{
    public static IReadOnlyDictionary<string, string> Empty { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}

public static class SupplyExcelColumnDefaults
{
    /// <summary>
    /// Builds a new list on each call, with 19 columns per sheet over the same field set. Order
    /// values are display positions and may skip numbers, such as 10 to 15 on the fulfillment
    /// sheet.
    /// </summary>
    public static IReadOnlyList<SupplyExcelColumnSetting> Create() =>
    [
        Column("fulfillment", "photos", "Фото", 1, true),
        Column("fulfillment", "label_text", "Этикетка", 2, true),
        Column("fulfillment", "title", "Название товара на WB/Ozon", 3, true),
        Column("fulfillment", "fulfillment_tz", "ТЗ фулфилмент", 4, true),
        Column("fulfillment", "sizes", "Размер", 5, true),
        Column("fulfillment", "color", "Цвет", 6, true),
        Column("fulfillment", "marketplace_product_id", "Артикул маркетплейса", 7, true),
        Column("fulfillment", "barcode", "Баркод", 8, true),
        Column("fulfillment", "quantity_to_supply", "Количество к поставке", 9, true),
        Column("fulfillment", "unit_cost", "Себестоимость", 10, false),
        Column("fulfillment", "gtin", "GTIN", 15, false),
        Column("fulfillment", "wb_size", "Российский размер", 16, false),
        Column("fulfillment", "tnved", "ТНВЭД", 17, false),
        Column("fulfillment", "name", "Название на маркетплейсе", 18, false),
        Column("fulfillment", "seller_article", "Артикул продавца", 19, false),
        Column("fulfillment", "marking", "КИЗ", 21, false),
        Column("fulfillment", "brand", "Бренд", 22, false),
        Column("fulfillment", "category", "Категория", 23, false),
        Column("fulfillment", "marketplace", "Маркетплейс", 25, false),
        Column("buyer", "photos", "Фото", 1, true),
        Column("buyer", "name", "Название на маркетплейсе", 2, true),
        Column("buyer", "sizes", "Размер", 3, true),
        Column("buyer", "color", "Цвет", 4, true),
        Column("buyer", "tnved", "ТНВЭД", 8, true),
        Column("buyer", "quantity_to_supply", "Количество к поставке", 9, true),
        Column("buyer", "title", "Название товара на WB/Ozon", 11, false),
        Column("buyer", "barcode", "Баркод", 12, false),
        Column("buyer", "marketplace_product_id", "Артикул маркетплейса", 13, false),
        Column("buyer", "seller_article", "Артикул продавца", 14, false),
        Column("buyer", "wb_size", "Российский размер", 15, false),
        Column("buyer", "label_text", "Этикетка", 16, false),
        Column("buyer", "fulfillment_tz", "ТЗ фулфилмент", 17, false),
        Column("buyer", "gtin", "GTIN", 18, false),
        Column("buyer", "unit_cost", "Себестоимость", 19, false),
        Column("buyer", "marking", "КИЗ", 21, false),
        Column("buyer", "brand", "Бренд", 22, false),
        Column("buyer", "category", "Категория", 23, false),
        Column("buyer", "marketplace", "Маркетплейс", 25, false)
    ];

    /// <summary>
    /// A custom sheet gets all 19 fulfillment fields, renumbered 1 to 19 without gaps. The six
    /// fields below come first and are enabled; every other field follows disabled.
    /// </summary>
    public static IReadOnlyList<SupplyExcelColumnSetting> CreateForCustomSheet(string sheet)
    {
        string[] enabled = [
            "photos",
            "title",
            "sizes",
            "marketplace_product_id",
            "barcode",
            "quantity_to_supply"
        ];
        // Titles are borrowed from the fulfillment defaults, so every field in the enabled list
        // must exist there or the indexer below throws.
        var titles = Create()
            .Where(static column => column.Sheet == "fulfillment")
            .ToDictionary(static column => column.Field, static column => column.Title, StringComparer.Ordinal);
        // The counter is captured by the Select lambda, and ToArray enumerates once, so orders are
        // assigned in output sequence.
        var order = 0;
        return enabled.Concat(titles.Keys.Where(field => !enabled.Contains(field, StringComparer.Ordinal)))
            .Select(field => Column(sheet, field, titles[field], ++order, enabled.Contains(field, StringComparer.Ordinal)))
            .ToArray();
    }

    /// <summary>
    /// Saved settings replace matching defaults by sheet and field. A saved non-custom column whose
    /// key matches no default is dropped.
    /// </summary>
    public static IReadOnlyList<SupplyExcelColumnSetting> Merge(
        IEnumerable<SupplyExcelColumnSetting> saved,
        IEnumerable<string>? customSheets = null)
    {
        var savedColumns = saved.ToArray();
        // Keys compare case-insensitively, and two saved non-custom columns with the same key make
        // ToDictionary throw.
        var savedByKey = savedColumns.Where(item => !SupplyWorkbookFieldKeys.IsCustom(item.Field))
            .ToDictionary(Key, StringComparer.OrdinalIgnoreCase);
        // Custom sheets come from both the argument and the sheets named in saved columns, so a
        // sheet stays known once anything on it was saved.
        var sheets = (customSheets ?? [])
            .Concat(savedColumns.Select(item => item.Sheet))
            .Where(SupplyWorkbookSheetKeys.IsCustom)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // A matching saved column keeps its own order, title and enabled flag; only a legacy title
        // is swapped for the current one.
        var columns = Create()
            .Concat(sheets.SelectMany(CreateForCustomSheet))
            .Select(item => savedByKey.TryGetValue(Key(item), out var savedColumn)
                ? WithCurrentTitle(savedColumn, item)
                : item)
            .ToList();
        // Custom-field columns are not generated by any default, so they are carried over exactly
        // as saved, after all default columns.
        columns.AddRange(savedColumns.Where(static item => SupplyWorkbookFieldKeys.IsCustom(item.Field)));
        return columns;
    }

    private static SupplyExcelColumnSetting WithCurrentTitle(
        SupplyExcelColumnSetting saved,
        SupplyExcelColumnSetting current)
    {
        // The saved title is replaced only when its trimmed text equals the legacy value for that
        // field. For example, a saved "title" column still reading the old default gets the
        // current default title, while a user-edited title is kept.
        return LegacyTitles.TryGetValue(saved.Field, out var legacyTitle)
            && string.Equals(saved.Title.Trim(), legacyTitle, StringComparison.Ordinal)
                ? saved with { Title = current.Title }
                : saved;
    }

    /// <summary>
    /// The unit-separator control character joins sheet and field so that the two parts cannot
    /// merge into an ambiguous key.
    /// </summary>
    private static string Key(SupplyExcelColumnSetting item) => $"{item.Sheet}\u001f{item.Field}";

    private static SupplyExcelColumnSetting Column(
        string sheet,
        string field,
        string title,
        int order,
        bool enabled) => new()
        {
            Sheet = sheet,
            Field = field,
            Title = title,
            Order = order,
            IsEnabled = enabled
        };

    /// <summary>
    /// Maps a field to the title an earlier default used, letting WithCurrentTitle tell an
    /// untouched default title from a user's own.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LegacyTitles =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = "Название маркетплейса"
        };
}
