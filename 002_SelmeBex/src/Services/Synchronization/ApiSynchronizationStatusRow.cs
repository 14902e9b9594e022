/*
 * Wraps one ApiSynchronizationStatus, turns its state and last success time into display text, and
 * passes the store, source and message through unchanged. The texts are computed from the wrapped
 * status each time they are read.
 */
using System.Globalization;

namespace SelmeBex.Services.Synchronization;

/// <summary>
/// One line of the sync status list in the settings: a status with its texts for display.
/// </summary>
public sealed class ApiSynchronizationStatusRow(ApiSynchronizationStatus status)
{
    public ApiSynchronizationStatus Status { get; } = status;
    public string StoreName => Status.StoreName;
    public string Source => Status.Source;
    public string Message => Status.Message;

    /// <summary>
    /// A state not listed here falls back to its enum name. A scheduled retry shows its local time
    /// as HH:mm, or a generic text when no retry time is set.
    /// </summary>
    public string StateText => Status.State switch
    {
        ApiSynchronizationState.Running => "Загрузка",
        ApiSynchronizationState.Succeeded => "Обновлено",
        ApiSynchronizationState.Failed => "Ошибка",
        ApiSynchronizationState.Queued => "В очереди",
        ApiSynchronizationState.Cached => "Актуально",
        ApiSynchronizationState.RetryScheduled => Status.NextRetryAt is { } retryAt
            ? $"Повтор после {retryAt.ToLocalTime():HH:mm}"
            : "Повтор назначен",
        ApiSynchronizationState.NotConfigured => "Не подключено",
        ApiSynchronizationState.AdvertisingDataUnavailable => "Рекламные данные пока недоступны",
        _ => Status.State.ToString()
    };

    /// <summary>
    /// Shown in local time as day.month.year hours:minutes; with no success recorded, the text is
    /// "нет".
    /// </summary>
    public string LastSuccessText => Status.LastSuccessAt is { } at
        ? at.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
        : "нет";
}
