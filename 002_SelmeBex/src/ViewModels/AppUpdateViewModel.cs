/*
 * Presents an update coordinator's latest snapshot as bindable UI properties, keeping a cached
 * copy and raising a change notification each time the coordinator reports a new one. The check
 * and download-or-install commands pass straight through to the coordinator. Dispose detaches from
 * the coordinator's Changed event.
 */
using System.ComponentModel;
using SelmeBex.Services.Updates;

namespace SelmeBex.ViewModels;

public sealed class AppUpdateViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly AppUpdateCoordinator _updates;
    private readonly Action<Action> _dispatch;
    private AppUpdateSnapshot _state;
    /// <summary>
    /// Takes the coordinator's current snapshot before subscribing, so every property has a value
    /// before the first Changed event arrives.
    /// </summary>
    public AppUpdateViewModel(AppUpdateCoordinator updates, Action<Action> dispatch)
    { _updates = updates; _dispatch = dispatch; _state = updates.Snapshot; updates.Changed += OnChanged; }
    public bool CanUseApplication => _state.CanRunWork;
    public bool IsBlocked => !CanUseApplication;
    public bool IsBusy => _state.Busy;
    public bool CanCheck => !_state.Busy;
    public bool CanAct => !_state.Busy && _state.AvailableVersion is not null;
    /// <summary>
    /// While busy, a progress of zero is shown as an indeterminate bar rather than an empty one.
    /// </summary>
    public bool IsIndeterminate => _state.Busy && _state.Progress == 0;
    public double Progress => _state.Progress;
    public string Title => _state.Repair ? "Восстановление приложения" : _state.Required ? "Обновление обязательно" : "Обновления";
    public string Message => _state.Message;
    public string Version => _state.AvailableVersion is null ? "" : "Версия " + _state.AvailableVersion;
    public string ActionLabel => _state.ReadyToInstall ? "Перезапустить" : "Повторить загрузку";
    public string TitleBarLabel => _state.ReadyToInstall ? "Перезапустить" : (_state.Busy && _state.AvailableVersion is not null ? "Загрузка обновления…" : "Обновления");
    public Task CheckAsync() => _updates.CheckAsync();
    public Task<bool> ActAsync() => _updates.DownloadOrInstallAsync();
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The snapshot is stored and announced inside the dispatch callback, so bindings read the new
    /// state on whatever context dispatch runs on.
    /// </summary>
    private void OnChanged(AppUpdateSnapshot snapshot) => _dispatch(() =>
    {
        _state = snapshot;
        // A null property name tells bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    });
    /// <summary>
    /// Unsubscribing stops the coordinator from calling back into this view model after it is
    /// disposed.
    /// </summary>
    public void Dispose() { _updates.Changed -= OnChanged; }
}
