/*
 * Shows two-line Windows app notifications and registers with the notification manager at most
 * once per process; if registration or display throws, the call silently does nothing.
 */
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace SelmeBex.Services;

/// <summary>Уведомления Windows. Недоступность уведомлений не прерывает работу приложения.</summary>
public sealed class DesktopNotificationService
{
    /// <summary>
    /// These fields are shared by all instances, so registration is attempted once and a failed
    /// attempt is never retried.
    /// </summary>
    private static bool _registrationAttempted;
    private static bool _registered;

    public bool EnsureRegistered()
    {
        if (_registrationAttempted) return _registered;
        _registrationAttempted = true;
        try { AppNotificationManager.Default.Register(); _registered = true; }
        catch { _registered = false; }
        return _registered;
    }

    public void Show(string title, string message)
    {
        if (!EnsureRegistered()) return;
        try
        {
            var notification = new AppNotificationBuilder().AddText(title).AddText(message).BuildNotification();
            AppNotificationManager.Default.Show(notification);
        }
        catch { /* Ошибки показа уведомлений Windows игнорируются. */ }
    }
}
