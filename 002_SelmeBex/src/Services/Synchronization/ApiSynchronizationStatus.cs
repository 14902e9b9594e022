/*
 * Immutable record holding the last known synchronization state of one store source, and event
 * arguments that carry such a record when it changes.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Synchronization;

/// <summary>
/// Последнее известное состояние синхронизации одного источника магазина.
/// </summary>
public sealed record ApiSynchronizationStatus
{
    public required string StoreId { get; init; }
    public required string StoreName { get; init; }
    public required MarketplaceKind Marketplace { get; init; }
    public required string Source { get; init; }
    public required ApiSynchronizationState State { get; init; }
    public required DateTimeOffset LastAttemptAt { get; init; }
    /// <summary>
    /// LastSuccessAt and NextRetryAt stay null unless set, and Message defaults to an empty string
    /// rather than null.
    /// </summary>
    public DateTimeOffset? LastSuccessAt { get; init; }
    public string Message { get; init; } = "";
    public bool HasLocalData { get; init; }
    public DateTimeOffset? NextRetryAt { get; init; }
}

public sealed class ApiSynchronizationStatusChangedEventArgs : EventArgs
{
    public required ApiSynchronizationStatus Status { get; init; }
}
