/*
 * Runs the last two steps of first-run setup, stores then costs, and keeps the working screen
 * closed until the service reports setup completed and access is open. InitializeAsync loads the
 * saved state once. ContinueAsync moves to the cost step only when the service counts at least one
 * store, and from the cost step it marks setup completed through the service. The license view
 * model and the optional update view model are watched. Any change there or here raises
 * PropertyChanged with a null name, so every bound property is read again. Dispose detaches those
 * handlers.
 */
using System.ComponentModel;
using SelmeBex.Services.Onboarding;

namespace SelmeBex.ViewModels;

/// <summary>Последовательная настройка перед рабочим экраном.</summary>
public sealed class OnboardingViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IOnboardingService _service;
    private readonly LicenseAccessViewModel _access;
    private readonly AppUpdateViewModel? _updates;
    private Task? _initialization;
    /// <summary>
    /// Stays false if loading throws, which keeps IsPending true and CanContinue false while Error
    /// is shown.
    /// </summary>
    private bool _initialized;
    private bool _completed;
    /// <summary>
    /// False means the store step and true means the cost step. It is only ever set to true, so the
    /// steps only move forward.
    /// </summary>
    private bool _costs;
    private bool _busy;

    public string Error { get; private set; } = "";

    public OnboardingViewModel(
        IOnboardingService service,
        LicenseAccessViewModel access,
        AppUpdateViewModel? updates = null)
    {
        _service = service;
        _access = access;
        _access.PropertyChanged += AccessChanged;
        _updates = updates;
        if (_updates is not null)
            _updates.PropertyChanged += AccessChanged;
    }

    /// <summary>Пока первый запуск не завершён, доступ к приложению закрыт.</summary>
    public bool IsPending => !_initialized || !_completed;
    /// <summary>Рабочий экран доступен после завершения настройки при открытом доступе.</summary>
    public bool CanUseApplication => !IsPending && CanAccessSetup;
    /// <summary>
    /// A missing update view model counts as allowing access.
    /// </summary>
    public bool CanAccessSetup => _access.CanUseApplication && (_updates?.CanUseApplication ?? true);
    public bool ShowStores => !_costs;
    public bool ShowCosts => _costs;
    public bool CanContinue => _initialized && !_busy && CanAccessSetup;
    public string StepTitle => _costs ? "4 / 4 · Себестоимость" : "3 / 4 · Магазины";
    public string Hint => _costs
        ? "Можно настроить позже."
        : "Добавьте хотя бы один магазин.";
    public string EditorLabel => _costs ? "Заполнить себестоимость" : "Добавить магазины";
    public string ContinueLabel => _costs ? "Завершить настройку" : "Далее: себестоимость";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Later calls return the same cached task and do not reload, even after a load error.
    /// </summary>
    public Task InitializeAsync() => _initialization ??= InitializeCoreAsync();

    private async Task InitializeCoreAsync()
    {
        try
        {
            var state = await _service.LoadAsync();
            _completed = state.Completed;
            _initialized = true;
        }
        catch (Exception exception)
        {
            Error = "Не удалось прочитать настройки первого запуска: " + exception.Message;
        }
        Changed();
    }

    public async Task ContinueAsync()
    {
        // While a call runs, _busy makes CanContinue false, so a second click does nothing.
        if (!CanContinue) return;
        _busy = true;
        Error = "";
        Changed();
        try
        {
            if (!_costs)
            {
                if (_service.StoreCount == 0)
                {
                    Error = "Добавьте и сохраните магазин.";
                    // Returning inside try still runs finally, which clears _busy and raises
                    // Changed so the error appears.
                    return;
                }
                // Moving to the cost step saves nothing. Only the final step calls CompleteAsync.
                _costs = true;
                return;
            }

            await _service.CompleteAsync();
            _completed = true;
        }
        catch (Exception exception)
        {
            Error = "Не удалось сохранить настройку: " + exception.Message;
        }
        finally
        {
            _busy = false;
            Changed();
        }
    }

    private void AccessChanged(object? sender, PropertyChangedEventArgs args) => Changed();
    /// <summary>
    /// A null property name tells bindings that all properties may have changed.
    /// </summary>
    private void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    public void Dispose()
    {
        _access.PropertyChanged -= AccessChanged;
        if (_updates is not null)
            _updates.PropertyChanged -= AccessChanged;
    }
}
