namespace SelmeBex.ViewModels;

/// <summary>
/// Read-only product facts shown beside the editable template values of a supply product row.
/// </summary>
public sealed record SupplyProductPreview(
    string Color,
    string WbSize,
    string Tnved,
    string Brand,
    string Category,
    string Region,
    string Marketplace,
    string UnitCostText)
{
    public static SupplyProductPreview Empty { get; } = new("", "", "", "", "", "", "", "");
}
