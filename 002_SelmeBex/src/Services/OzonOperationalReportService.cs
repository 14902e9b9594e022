/*
 * Declares the immutable records that carry operational report data: a stored report tagged with
 * store, marketplace, date range and capture time; a stock snapshot of per-key counts and
 * per-model size availability; and a refresh snapshot wrapped in event args for subscribers.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using SelmeBex.Domain.Operational;

namespace SelmeBex.Services;

public sealed record OperationalStoredReport
{
    public required string StoreId { get; init; }
    public required string Marketplace { get; init; }
    public required DateOnly From { get; init; }
    public required DateOnly To { get; init; }
    public required DateTimeOffset CapturedAt { get; init; }
    public required OperationalReport Report { get; init; }
}

public sealed record OzonOperationalStockSnapshot
{
    public required DateTimeOffset CapturedAt { get; init; }
    public required IReadOnlyDictionary<string, int> Stocks { get; init; }
    /// <summary>
    /// Defaults to an empty case-insensitive dictionary so lookups need no null check; an
    /// initializer that supplies another dictionary replaces this comparer.
    /// </summary>
    public IReadOnlyDictionary<string, OperationalSizeAvailability> SizesByModel { get; init; } =
        new Dictionary<string, OperationalSizeAvailability>(StringComparer.OrdinalIgnoreCase);
}

public sealed record OzonApiRefreshSnapshot
{
    public required string StoreId { get; init; }
    public required DateOnly From { get; init; }
    public required DateOnly To { get; init; }
    public required OperationalReport Report { get; init; }
    public required DateTimeOffset CapturedAt { get; init; }
    /// <summary>
    /// False unless the creator sets it.
    /// </summary>
    public bool HasAdvertising { get; init; }
}

public sealed class OzonApiRefreshEventArgs : EventArgs
{
    public required OzonApiRefreshSnapshot Snapshot { get; init; }
}
