namespace SelmeBex.Domain.Warehouse;

/// <summary>
/// Own is zero and so the default kind.
/// </summary>
public enum WarehouseKind
{
    Own,
    Marketplace,
    Transit
}

public enum WarehouseMovementType
{
    Receipt,
    Transfer,
    WriteOff
}

public enum WarehouseMovementStatus
{
    Completed,
    InTransit,
    Cancelled
}
