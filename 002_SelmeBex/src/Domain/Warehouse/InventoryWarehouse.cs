/*
 * Describes one stock location and derives its display labels, plus the rules for whether a
 * warehouse can be deleted or picked as the write-off location.
 */
using System.Linq;

namespace SelmeBex.Domain.Warehouse;

public sealed record InventoryWarehouse
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public WarehouseKind Kind { get; init; }
    public string Marketplace { get; init; } = "";
    public string StoreId { get; init; } = "";
    public string StoreName { get; init; } = "";
    public string ExternalId { get; init; } = "";
    public bool IsApiManaged { get; init; }
    public DateTimeOffset? LastSyncedAt { get; init; }
    public bool IsWriteOffWarehouse { get; init; }
    public string Comment { get; init; } = "";

    public string KindText => Kind switch
    {
        WarehouseKind.Own => "Собственный",
        WarehouseKind.Marketplace => "Маркетплейс",
        WarehouseKind.Transit => "Транзитный",
        _ => Kind.ToString()
    };

    public string WriteOffText => IsWriteOffWarehouse ? "Склад списания" : "";

    /// <summary>
    /// Only own warehouses that are not fed by the API qualify, so a synced marketplace warehouse
    /// can never become the write-off target.
    /// </summary>
    public bool CanBeWriteOffWarehouse => Kind == WarehouseKind.Own && !IsApiManaged;

    /// <summary>
    /// Transit warehouses and API-managed warehouses cannot be deleted.
    /// </summary>
    public bool CanDelete => Kind != WarehouseKind.Transit && !IsApiManaged;

    public string SourceText
    {
        get
        {
            // Blank values are dropped, and a store name equal to the marketplace name (ignoring
            // case) is shown once: "X" and "x" give just "X". With nothing left, the label falls
            // back to KindText.
            var parts = new[] { Marketplace, StoreName }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            return parts.Length == 0 ? KindText : string.Join(" · ", parts);
        }
    }
}
