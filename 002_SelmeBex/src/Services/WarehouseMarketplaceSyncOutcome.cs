/*
 * Holds the result of a marketplace warehouse sync: the updated book, counts of synced and skipped
 * stores, and the errors, summarized by Message.
 */
using SelmeBex.Domain.Warehouse;

namespace SelmeBex.Services;

public sealed record WarehouseMarketplaceSyncOutcome
{
    public required WarehouseBook Book { get; init; }
    public int SyncedStoreCount { get; init; }
    public int SkippedStoreCount { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Message is rebuilt on each read and leaves out zero counts. For example, 2 synced stores and
    /// 1 error give two parts joined by "; ", and all zeros give the fallback text.
    /// </summary>
    public string Message
    {
        get
        {
            var parts = new List<string>();
            if (SyncedStoreCount > 0) parts.Add($"обновлено магазинов: {SyncedStoreCount:N0}");
            if (SkippedStoreCount > 0) parts.Add($"без ключей: {SkippedStoreCount:N0}");
            if (Errors.Count > 0) parts.Add($"ошибок: {Errors.Count:N0}");
            return parts.Count == 0
                ? "Нет настроенных магазинов WB или Ozon."
                : "Синхронизация складов: " + string.Join("; ", parts) + ".";
        }
    }
}
