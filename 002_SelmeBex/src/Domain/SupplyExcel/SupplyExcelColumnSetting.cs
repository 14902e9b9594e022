/*
 * Defines keys for workbook sheets and columns, plus the records that store a template's sheet and
 * column layout. Built-in sheet and field keys are fixed strings. User-added keys get a prefix
 * followed by 12 hex characters from a new GUID, and the prefix checks below classify a key by
 * that prefix. Each column setting points to its sheet through the Sheet key and to its field
 * through the Field key.
 */
namespace SelmeBex.Domain.SupplyExcel;

public static class SupplyWorkbookSheetKeys
{
    public const string Fulfillment = "fulfillment";
    public const string Buyer = "buyer";
    public const string CustomPrefix = "sheet:";

    /// <summary>
    /// Built-in sheets get fixed Russian titles. Any other key, including a custom one, is returned
    /// unchanged as its own title.
    /// </summary>
    public static string Title(string sheet) => sheet switch
    {
        Fulfillment => "Для фулфилмента",
        Buyer => "Для поставщика",
        _ => sheet
    };

    public static bool IsCustom(string sheet) => sheet.StartsWith(CustomPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Format N gives 32 hex digits with no hyphens, and the first 12 are kept, for example
    /// sheet:3f2a9c0b1d4e.
    /// </summary>
    public static string NewCustom() => CustomPrefix + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Lists only the buyer and fulfillment sheets, with buyer first.
    /// </summary>
    public static IReadOnlyList<string> Configurable { get; } = [Buyer, Fulfillment];
}

public sealed record SupplyExcelSheetSetting
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public required int Order { get; init; }
}

public sealed record SupplyExcelTemplateSettings(
    IReadOnlyList<SupplyExcelSheetSetting> Sheets,
    IReadOnlyList<SupplyExcelColumnSetting> Columns);

public static class SupplyWorkbookFieldKeys
{
    public const string WarehouseName = "warehouse_name";
    public const string RecommendationMode = "recommendation_mode";
    public const string Photos = "photos";
    public const string LabelText = "label_text";
    public const string Title = "title";
    public const string FulfillmentTask = "fulfillment_tz";
    public const string Size = "sizes";
    public const string WbSize = "wb_size";
    public const string Color = "color";
    public const string MarketplaceProductId = "marketplace_product_id";
    public const string SellerArticle = "seller_article";
    public const string Barcode = "barcode";
    public const string QuantityToSupply = "quantity_to_supply";
    public const string SupplierName = "name";
    public const string ProductModel = "product_model";
    public const string SupplierPrice = "opt_price";
    public const string SupplierUrl = "website_link";
    public const string Tnved = "tnved";
    public const string Note = "note";
    public const string Gtin = "gtin";
    public const string Brand = "brand";
    public const string Category = "category";
    public const string Region = "region";
    public const string Marketplace = "marketplace";
    public const string PhotoUrl = "photo_url";
    public const string Marking = "marking";
    public const string UnitCost = "unit_cost";
    public const string CustomPrefix = "custom:";
    public const string FlagPrefix = "flag:";

    /// <summary>
    /// Keys with either the custom or the flag prefix count as user-added fields.
    /// </summary>
    public static bool IsCustom(string field) =>
        field.StartsWith(CustomPrefix, StringComparison.Ordinal) ||
        field.StartsWith(FlagPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Marking is a built-in field, but it is treated as a yes/no flag just like flag: fields.
    /// </summary>
    public static bool IsFlag(string field) =>
        field.StartsWith(FlagPrefix, StringComparison.Ordinal) ||
        string.Equals(field, Marking, StringComparison.Ordinal);

    /// <summary>
    /// Returns true for custom and flag fields and for Marking. Every other built-in field returns
    /// false.
    /// </summary>
    public static bool IsStoredAsValue(string field) =>
        IsCustom(field) || string.Equals(field, Marking, StringComparison.Ordinal);

    /// <summary>
    /// isYesNo selects the flag: prefix; otherwise the custom: prefix is used.
    /// </summary>
    public static string NewCustom(bool isYesNo = false) =>
        (isYesNo ? FlagPrefix : CustomPrefix) + Guid.NewGuid().ToString("N")[..12];
}

public sealed record SupplyExcelColumnSetting
{
    public required string Sheet { get; init; }
    public required string Field { get; init; }
    public required string Title { get; init; }
    public required int Order { get; init; }
    public required bool IsEnabled { get; init; }
}
