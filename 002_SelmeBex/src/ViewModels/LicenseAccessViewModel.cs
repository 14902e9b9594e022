/*
 * Exposes a licence coordinator's snapshot to the UI and re-reads it whenever the coordinator
 * raises Changed. It also tracks whether the payment prompt has already been handed out.
 */
using System.ComponentModel;
using SelmeBex.Services.Licensing;

namespace SelmeBex.ViewModels;

public sealed class LicenseAccessViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly LicenseAccessCoordinator _coordinator;
    /// <summary>
    /// Each state change is run through this delegate, so updates reach bindings in whatever
    /// context the caller supplies.
    /// </summary>
    private readonly Action<Action> _dispatch;
    private LicenseAccessSnapshot _state;
    private bool _disposed;

    public LicenseAccessViewModel(LicenseAccessCoordinator coordinator, Action<Action> dispatch)
    {
        _coordinator = coordinator;
        _dispatch = dispatch;
        _state = coordinator.Snapshot;
        // Dispose removes this subscription.
        _coordinator.Changed += StateChanged;
    }

    public bool CanUseApplication => _state.CanUseApplication;
    public bool IsBlocked => !CanUseApplication;
    public bool IsChecking => _state.IsChecking;
    public bool CanRetry => !IsChecking;
    public bool RequiresPayment => _state.RequiresPayment;
    public string Heading => _state.Heading;
    public string Message => _state.Message;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Task CheckAsync() => _coordinator.CheckAsync();

    /// <summary>
    /// The trailing assignment sets the flag inside the expression. The first eligible call returns
    /// true, and later calls return false until DeferPaymentPrompt or a usable unpaid-free state
    /// resets it.
    /// </summary>
    public bool TryTakePaymentPrompt() =>
        RequiresPayment && !IsChecking && !_paymentPromptTaken && (_paymentPromptTaken = true);

    public void DeferPaymentPrompt() => _paymentPromptTaken = false;

    private void StateChanged(object? sender, EventArgs args) => _dispatch(() =>
    {
        // Guards callbacks that were dispatched before Dispose ran.
        if (_disposed) return;
        _state = _coordinator.Snapshot;
        if (!RequiresPayment && CanUseApplication) _paymentPromptTaken = false;
        // A null property name tells listeners that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    });

    private bool _paymentPromptTaken;

    public void Dispose()
    {
        _disposed = true;
        _coordinator.Changed -= StateChanged;
    }
}
