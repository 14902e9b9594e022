/*
 * Keeps the 30 latest exception lines in a locked in-memory queue. On request, it builds a
 * plain-text report from app and system data, those lines, and the sync statuses and recent
 * operations taken from ApiSynchronizationStatusService. Nothing is written to disk, so the lines
 * last only for the current run.
 */
using System.Globalization;
using System.Text;
using SelmeBex.Services.Synchronization;

namespace SelmeBex.Services.Support;

/// <summary>
/// Recent exceptions of this run, kept in memory, and the report attached to feedback: app and
/// system versions, the recorded exceptions, the sync statuses and the latest sync operations.
/// </summary>
public sealed class AppDiagnosticsJournal(ApiSynchronizationStatusService statuses)
{
    private const int Limit = 30;
    private readonly Queue<string> _entries = new();

    public void RecordException(string area, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Each line holds the local time with its offset, the area, the exception type and the
        // message; stack traces and inner exceptions are not kept.
        var entry = string.Create(CultureInfo.InvariantCulture,
            $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} [{area}] {exception.GetType().FullName}: {exception.Message}");
        lock (_entries)
        {
            _entries.Enqueue(entry);
            // Once the queue holds more than 30 entries the oldest is dropped, so the 31st
            // exception pushes out the first.
            while (_entries.Count > Limit)
                _entries.Dequeue();
        }
    }

    public string BuildReport()
    {
        var report = new StringBuilder();
        report.AppendLine(CultureInfo.InvariantCulture, $"Версия приложения: {typeof(AppDiagnosticsJournal).Assembly.GetName().Version}");
        report.AppendLine(CultureInfo.InvariantCulture, $"Система: {Environment.OSVersion.VersionString}, {(Environment.Is64BitProcess ? "x64" : "x86")}");
        report.AppendLine(CultureInfo.InvariantCulture, $"Время: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");

        string[] entries;
        // The queue is copied under the lock, so recording can go on while the report is being
        // assembled.
        lock (_entries)
            entries = [.. _entries];
        report.AppendLine().AppendLine("Ошибки:");
        if (entries.Length == 0)
            report.AppendLine("нет");
        foreach (var entry in entries)
            report.AppendLine(entry);

        report.AppendLine().AppendLine("Синхронизация:");
        foreach (var status in statuses.GetAll())
        {
            var success = status.LastSuccessAt?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "нет";
            // An empty status message adds nothing; otherwise it follows after a comma.
            var message = status.Message.Length > 0 ? ", " + status.Message : "";
            report.AppendLine(CultureInfo.InvariantCulture,
                $"{status.StoreName} / {status.Source}: {status.State}, попытка {status.LastAttemptAt:yyyy-MM-dd HH:mm}, успех {success}{message}");
        }

        // The section of recent operations appears only when the status service exposes
        // diagnostics.
        if (statuses.Diagnostics is { } diagnostics)
        {
            report.AppendLine().AppendLine("Последние операции синхронизации:");
            foreach (var line in diagnostics.Recent)
                report.AppendLine(line);
        }
        return report.ToString();
    }
}
