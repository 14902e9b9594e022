/*
 * Immutable record of created and skipped counts, with a message that defaults to empty.
 */
namespace SelmeBex.Domain.Warehouse;

public sealed record WarehouseAutomationResult
{
    public int CreatedMovements { get; init; }
    public int SkippedItems { get; init; }
    public string Message { get; init; } = "";
}
