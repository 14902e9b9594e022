/*
 * Describes the supply product-data grid's columns and how each template field is shown and
 * edited. Kind sorts a field name into a SupplyTemplateFieldKind, and TemplateKey, Placeholder and
 * IsEditable all branch on that kind, so changing Kind changes all three. Catalog builds one text
 * column per distinct field from SupplyExcelColumnDefaults, plus a frozen product column, with
 * widths taken from the rules below.
 */
using SelmeBex.Domain.Tables;

namespace SelmeBex.Domain.SupplyExcel;

/// <summary>Virtual Excel-like columns for supply template 1.1.</summary>
public static class SupplyProductDataTableColumns
{
    /// <summary>
    /// ProductKey and ProductTemplate hold the same string, so TemplateKey can return the column
    /// key itself as the product template.
    /// </summary>
    public const string ProductKey = "supply_data_product";
    public const string ProductTemplate = "supply_data_product";
    public const string PhotoTemplate = "supply_data_photo";
    public const string ReadOnlyTemplate = "supply_data_readonly";
    public const string TextTemplate = "supply_data_text";
    public const string PriceTemplate = "supply_data_price";
    public const string FlagTemplate = "supply_data_flag";

    /// <summary>
    /// Every generated column is a visible, unfilterable text column; only the frozen flag differs
    /// between calls.
    /// </summary>
    private static TableColumnDefinition Definition(
        string key,
        string displayName,
        bool frozen = false)
        => new()
        {
            Key = key,
            DisplayName = displayName,
            ValueKind = TableValueKind.Text,
            DefaultWidth = DefaultWidth(key),
            IsVisibleByDefault = true,
            IsFrozenByDefault = frozen,
            MinWidth = MinWidth(key),
            MaxWidth = MaxWidth(key),
            IsFilterable = false
        };

    /// <summary>
    /// Duplicate field names are dropped with ordinal comparison, so template columns that share a
    /// field give one grid column, and the raw field key is used as its display name; the product
    /// column is placed first.
    /// </summary>
    public static TableColumnCatalog Catalog { get; } = new(
        SupplyExcelColumnDefaults.Create()
            .Select(column => column.Field)
            .Distinct(StringComparer.Ordinal)
            .Select(field => Definition(field, field))
            .Prepend(Definition(ProductKey, "Товар", frozen: true))
            .ToArray());

    /// <summary>
    /// For example, sheet "Main" gives "supply.product_data.Main".
    /// </summary>
    public static string SectionKey(string sheet) => "supply.product_data." + sheet;

    /// <summary>
    /// The product check runs before the kind arms, so the product column never gets a field-kind
    /// template.
    /// </summary>
    public static string TemplateKey(string field) => SupplyTemplateFields.Kind(field) switch
    {
        _ when field == ProductKey => ProductKey,
        SupplyTemplateFieldKind.Photo => PhotoTemplate,
        SupplyTemplateFieldKind.ReadOnly => ReadOnlyTemplate,
        SupplyTemplateFieldKind.Price => PriceTemplate,
        SupplyTemplateFieldKind.YesNo => FlagTemplate,
        _ => TextTemplate
    };

    /// <summary>
    /// The gtin arm is reached because Kind classes gtin as Text, not Price or Url.
    /// </summary>
    public static string Placeholder(string field)
        => SupplyTemplateFields.Kind(field) switch
        {
            SupplyTemplateFieldKind.Price => "0",
            SupplyTemplateFieldKind.Url => "https://",
            _ when field == "gtin" => "GTIN",
            _ => "Текст"
        };

    /// <summary>
    /// Arms are tried in order, so the names above the flag test keep their own widths even if
    /// IsFlag accepts them, while flag names listed below it get 110.
    /// </summary>
    public static double DefaultWidth(string field) => field switch
    {
        ProductKey => 300,
        "photos" => 90,
        "sizes" or "color" or "wb_size" => 110,
        "tnved" or "barcode" or "marketplace_product_id" or "seller_article" or "gtin" => 150,
        "opt_price" or "unit_cost" or "quantity_to_supply" => 130,
        "photo_url" or "website_link" => 260,
        "marketplace" => 120,
        "region" or "brand" => 150,
        "category" => 180,
        _ when SupplyWorkbookFieldKeys.IsFlag(field) => 110,
        "fulfillment_tz" or "note" or "title" or "name" => 220,
        _ => 180
    };

    public static double MinWidth(string field) => field == ProductKey ? 200 : 80;
    public static double MaxWidth(string field) => 520;

    /// <summary>
    /// For example, the product column at 150 becomes 200, and any field at 600 becomes 520.
    /// </summary>
    public static double ClampWidth(string field, double width)
        => Math.Clamp(width, MinWidth(field), MaxWidth(field));
}

/// <summary>Display helpers for 1.1 field kinds.</summary>
public static class SupplyTemplateFields
{
    public const string Yes = "1";

    /// <summary>
    /// The flag test comes first, so a flag field is YesNo whatever its name; any other name that
    /// is not listed and not custom is ReadOnly.
    /// </summary>
    public static SupplyTemplateFieldKind Kind(string field)
        => field switch
        {
            _ when SupplyWorkbookFieldKeys.IsFlag(field) => SupplyTemplateFieldKind.YesNo,
            "photos" => SupplyTemplateFieldKind.Photo,
            "opt_price" => SupplyTemplateFieldKind.Price,
            "website_link" => SupplyTemplateFieldKind.Url,
            "label_text" or "fulfillment_tz" or "name" or "note"
                or "gtin" or "product_model" => SupplyTemplateFieldKind.Text,
            _ when SupplyWorkbookFieldKeys.IsCustom(field) => SupplyTemplateFieldKind.Text,
            _ => SupplyTemplateFieldKind.ReadOnly
        };

    public static bool IsEditable(string field)
    {
        var kind = Kind(field);
        // Only Photo and ReadOnly fields are not editable.
        return kind is SupplyTemplateFieldKind.Text or SupplyTemplateFieldKind.Url
            or SupplyTemplateFieldKind.Price or SupplyTemplateFieldKind.YesNo;
    }

    /// <summary>Fields that are not offered as editable controls.</summary>
    public static bool IsOffered(string field) => field switch
    {
        "label_text" or "fulfillment_tz" or "name" or "gtin" => false,
        _ => true
    };

    public static bool IsYes(string? value)
    {
        // Trimming and invariant lowercasing let " ДА " or "Yes" match; null becomes empty and
        // reads as no.
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        return normalized is "да" or "yes" or "true" or "+" or "1" or "y" or "д";
    }

    public static string YesNoText(string? value) => IsYes(value) ? "Да" : "Нет";
}
