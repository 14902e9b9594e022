/*
 * Holds one Ozon supply order's acceptance data: identifiers, order number, state, warehouse,
 * optional creation and acceptance dates, and its items.
 */
using System.Net.Http;
using System.Text.Json;

namespace SelmeBex.Services.Api;

public sealed record OzonSupplyAcceptance
{
    public required long SupplyOrderId { get; init; }

    public required long SupplyId { get; init; }

    public required string OrderNumber { get; init; }

    public required string State { get; init; }

    public required long WarehouseId { get; init; }

    public required string WarehouseName { get; init; }

    public DateOnly? CreatedAt { get; init; }

    public DateOnly? AcceptedAt { get; init; }

    public string BundleId { get; init; } = "";

    /// <summary>
    /// Defaults to an empty array, so a record created without items reports zero of them.
    /// </summary>
    public IReadOnlyList<OzonSupplyAcceptanceItem> Items { get; init; } = Array.Empty<OzonSupplyAcceptanceItem>();
}
