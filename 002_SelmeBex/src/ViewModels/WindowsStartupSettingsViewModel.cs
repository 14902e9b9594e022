/*
 * Settings view model for starting the application with Windows; it mirrors the flag kept by
 * WindowsStartupService and shows a status line. Initialize reads the current setting. If that
 * read throws, it shows the error and treats startup as off. Setting LaunchWithWindows calls the
 * service before changing the stored flag, so the flag only changes after the service accepts the
 * new value.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SelmeBex.Services;

namespace SelmeBex.ViewModels;

public sealed class WindowsStartupSettingsViewModel(WindowsStartupService startupService)
    : INotifyPropertyChanged
{
    private const string EnabledStatus = "SytaBex запускается вместе с Windows.";
    private const string DisabledStatus = "SytaBex запускается только вручную.";

    private readonly WindowsStartupService _startupService = startupService;
    private bool _launchWithWindows;
    /// <summary>
    /// Until Initialize runs, the status shows the disabled text, matching the false default of the
    /// flag.
    /// </summary>
    private string _statusText = DisabledStatus;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool LaunchWithWindows
    {
        get => _launchWithWindows;
        set
        {
            if (_launchWithWindows == value)
                return;

            try
            {
                _startupService.SetEnabled(value);
            }
            catch (Exception ex)
            {
                StatusText = "Windows не разрешила изменить автозапуск: " + ex.Message;
                // Notifying while the flag is unchanged makes a two-way bound toggle re-read the
                // old value and return to it.
                OnPropertyChanged(nameof(LaunchWithWindows));
                return;
            }

            _launchWithWindows = value;
            StatusText = value ? EnabledStatus : DisabledStatus;
            OnPropertyChanged(nameof(LaunchWithWindows));
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set
        {
            if (_statusText == value)
                return;

            _statusText = value;
            OnPropertyChanged(nameof(StatusText));
        }
    }

    public void Initialize()
    {
        try
        {
            // Assigns the field directly, so the setter's service call is skipped; a single
            // notification follows the try block for both outcomes.
            _launchWithWindows = _startupService.IsEnabled();
            StatusText = _launchWithWindows ? EnabledStatus : DisabledStatus;
        }
        catch (Exception ex)
        {
            _launchWithWindows = false;
            StatusText = "Windows не дала прочитать автозапуск: " + ex.Message;
        }

        OnPropertyChanged(nameof(LaunchWithWindows));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
