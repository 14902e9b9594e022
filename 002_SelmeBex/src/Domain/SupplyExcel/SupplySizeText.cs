namespace SelmeBex.Domain.SupplyExcel;

/// <summary>
/// Marketplaces often export products without a size label as "0" although
/// templates expect an empty size. Keep every one-size product on
/// one presentation path across loading, editing, mapping and export.
/// </summary>
public static class SupplySizeText
{
    public const string None = "Без размера";

    /// <summary>
    /// The None label itself counts as missing, so Display output passed back through Normalize
    /// gives "".
    /// </summary>
    public static bool IsMissing(string? size)
        => string.IsNullOrWhiteSpace(size) || size.Trim() is "0" or "-" or None;

    public static string Normalize(string? size) => IsMissing(size) ? "" : size!.Trim();

    public static string Display(string? size) => IsMissing(size) ? None : size!.Trim();
}
