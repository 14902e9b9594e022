/*
 * Drives a license dialog over LicenseAccountService, covering sign-in by an emailed six-digit
 * code, trial start, promo redemption, payment creation and checking, license selection, device
 * rebind and logout. Most account operations go through RunAsync, which does nothing while another
 * run is active and clears messages before starting. It maps known exceptions to Error text, then
 * rebuilds the license choices and raises one PropertyChanged with a null name so bindings re-read
 * every property. Most visible state is computed from a few private flags plus the service's
 * current license, so it follows the service after each run. With onboarding set, the dialog shows
 * setup steps, and finishing can lead on to the store step.
 */
using System.ComponentModel;
using SelmeBex.Services.Licensing;

namespace SelmeBex.ViewModels;

/// <summary>
/// Id is matched against the service's selected license id; Label is the combined text built in
/// SyncChoices.
/// </summary>
public sealed record LicenseChoice(string Id, string Label);

public sealed class LicenseViewModel(LicenseAccountService account, bool onboarding = false) : INotifyPropertyChanged
{
    private readonly LicenseAccountService _account = account;
    private string _email = "", _code = "", _promoCode = "";
    private bool _signedIn, _busy, _codeSent;
    private LicensePlan? _plan;
    public IReadOnlyList<LicenseChoice> Licenses { get; private set; } = [];
    public LicenseChoice? SelectedLicense { get; private set; }
    public bool CanChooseLicense => !_busy && _signedIn && !_account.HasPendingPayment;
    public bool ShowSetupSteps => onboarding;
    public string SetupStep => _signedIn ? "2 / 4 · Лицензия" : "1 / 4 · Вход";
    public string CloseLabel => onboarding && _account.CanUseApplication ? "Далее: магазины" : "Закрыть";
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Each setter raises the catch-all notification, so derived flags such as CanSendCode and
    /// CanVerify re-evaluate as the user types.
    /// </summary>
    public string Email { get => _email; set { _email = value; Changed(); } }
    public string Code { get => _code; set { _code = value; Changed(); } }
    public string PromoCode { get => _promoCode; set { _promoCode = value; Changed(); } }
    public string Error { get; private set; } = "";
    public string Notice { get; private set; } = "";
    public bool HasError => Error.Length > 0;
    public bool HasNotice => Notice.Length > 0;
    public bool IsBusy => _busy;
    public bool IsEditable => !_busy;
    public bool ShowLogin => !_signedIn;
    public bool ShowAccount => _signedIn;
    public bool ShowCode => _codeSent && !_signedIn;
    public bool CanEditEmail => !_busy && !_codeSent;
    /// <summary>
    /// The only client-side check is that an '@' appears somewhere in the text.
    /// </summary>
    public bool CanSendCode => !_busy && _email.Contains('@');
    /// <summary>
    /// Requires exactly six ASCII digits: "012345" passes, while "12345" or "12 345" does not.
    /// </summary>
    public bool CanVerify => !_busy && _code.Length == 6 && _code.All(char.IsAsciiDigit);
    public bool ShowTrial => _signedIn && _account.License?.TrialAvailable == true;
    public bool CanRedeemPromo => !_busy && _signedIn && !string.IsNullOrWhiteSpace(_promoCode);
    public bool ShowDeviceConflict => _signedIn && _account.License?.DeviceConflict == true;
    public bool ShowPendingPayment => _signedIn && _account.HasPendingPayment;
    public bool CanPay => !_busy && _signedIn && _plan is not null && !_account.HasPendingPayment;
    /// <summary>
    /// Renewal also needs at least one license whose status is active, trial or expired; a list
    /// with only revoked or suspended licenses leaves it off.
    /// </summary>
    public bool CanRenew => CanPay && _account.Licenses.Any(l => l.Status is "active" or "trial" or "expired");
    public string AccountEmail => _account.Email;
    /// <summary>
    /// An ended trial is recognised by either the license source or its status being trial. Any
    /// other license that requires payment gets the generic expired title.
    /// </summary>
    public string DialogTitle => _account.RequiresPayment
        ? _account.License?.Source == "trial" || _account.License?.Status == "trial"
            ? "Бесплатные 7 дней закончились" : "Срок лицензии закончился"
        : "Лицензия";
    /// <summary>
    /// Prices use a fixed ru-RU culture, so digit grouping follows Russian conventions regardless
    /// of the system culture.
    /// </summary>
    public string PayLabel => _plan is null ? "Купить лицензию на год"
        : "Купить лицензию на год — " + _plan.Price.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " ₽";
    public string RenewLabel => _plan is null ? "Загрузить тариф"
        : "Продлить выбранную за " + _plan.Price.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " ₽";
    public bool HasLicenseStatus => LicenseStatus.Length > 0;
    /// <summary>
    /// Checks in priority order: device conflict, then required payment, then non-active statuses
    /// (revoked and suspended get messages, others stay empty), and otherwise the expiry date with
    /// a trial or license prefix. Without a license the text is empty, which turns HasLicenseStatus
    /// off.
    /// </summary>
    public string LicenseStatus => _account.License is { } license
        ? license.DeviceConflict ? "Лицензия занята другим компьютером."
            : _account.RequiresPayment ? "Оплатите лицензию, чтобы продолжить."
            : license.Status is not ("active" or "trial")
                ? license.Status == "revoked" ? "Лицензия отозвана." : license.Status == "suspended" ? "Доступ приостановлен." : ""
                : $"{(license.Status == "trial" ? "Бесплатный период" : "Лицензия")} до {license.ExpiresAt:dd.MM.yyyy}"
        : "";

    public Task InitializeAsync(CancellationToken ct) => RunAsync(async () =>
    {
        // Session flags are read in finally so a failed restore still reflects whatever session
        // the service holds. The plan is loaded only when the restore succeeded and a session
        // exists.
        try { await _account.RestoreAsync(ct); }
        finally { _signedIn = _account.HasSession; _email = _account.Email; }
        if (_signedIn) { _email = _account.Email; _plan = await _account.PlanAsync(ct); }
    }, ct);

    public Task SendCodeAsync(CancellationToken ct) => RunAsync(async () =>
    {
        await _account.SendCodeAsync(Email, ct);
        _codeSent = true;
        Notice = "Код отправлен на " + Email.Trim();
    }, ct);

    public Task VerifyAsync(CancellationToken ct) => RunAsync(async () =>
    {
        await _account.LoginAsync(Email, Code, ct);
        // The signed-in state is set before the plan is fetched, so a plan failure leaves the user
        // signed in with Error set.
        _signedIn = true; _codeSent = false; _code = "";
        _plan = await _account.PlanAsync(ct);
    }, ct);

    /// <summary>
    /// Returns to the email step without contacting the service. It runs outside RunAsync, so it
    /// works even while busy.
    /// </summary>
    public void ChangeEmail()
    {
        _codeSent = false;
        _code = "";
        Error = Notice = "";
        Changed();
    }

    public async Task<bool> StartTrialAsync(CancellationToken ct)
    {
        // Captured by the lambda because RunAsync swallows handled errors. It stays false on
        // failure, so the caller advances only after a successful trial start during onboarding.
        var advance = false;
        await RunAsync(async () =>
        {
            await _account.StartTrialAsync(ct);
            Notice = "7 бесплатных дней активированы.";
            advance = onboarding && _account.CanUseApplication;
        }, ct);
        return advance;
    }

    public Task RedeemPromoAsync(CancellationToken ct) => RunAsync(async () =>
    {
        var result = await _account.RedeemPromoAsync(PromoCode, ct);
        // Cleared only on success, so a rejected code stays in the box for editing.
        _promoCode = "";
        Notice = $"«{result.School}» · доступ до {result.Until:dd.MM.yyyy}.";
    }, ct);

    public Task<Uri?> CreatePaymentAsync(CancellationToken ct) => CreatePaymentAsync("new", ct);

    public async Task<Uri?> CreatePaymentAsync(string kind, CancellationToken ct)
    {
        Uri? destination = null;
        await RunAsync(async () =>
        {
            var payment = await _account.CreatePaymentAsync(kind, ct);
            // An already finished payment needs no browser step: its status is checked instead and
            // null is returned. Null is also returned on any error caught by RunAsync or when a
            // run is already active.
            if (payment.Status is "succeeded" or "canceled") { await CheckPaymentCoreAsync(ct); return; }
            destination = LicenseAccountService.ConfirmationUri(payment);
        }, ct);
        return destination;
    }

    public bool IsPaymentReturn(string uri) => _account.IsPaymentReturn(uri);

    public Task CheckPaymentAsync(CancellationToken ct) => RunAsync(() => CheckPaymentCoreAsync(ct), ct);

    /// <summary>
    /// Called inside an existing RunAsync run, so CreatePaymentAsync can reuse it without tripping
    /// the busy check. Any status besides the three known ones is treated as still waiting.
    /// </summary>
    private async Task CheckPaymentCoreAsync(CancellationToken ct)
    {
        var status = await _account.CheckPaymentAsync(ct);
        Notice = status switch
        {
            "succeeded" => "Оплата подтверждена.",
            "canceled" => "Оплата отменена.",
            "none" => "Нет незавершённых платежей.",
            _ => "Ожидаем оплату.",
        };
    }

    public Task ReloadAsync(CancellationToken ct) => RunAsync(async () =>
    {
        await _account.ReloadAsync(ct);
        _plan = await _account.PlanAsync(ct);
    }, ct);

    public Task RebindAsync(CancellationToken ct) => RunAsync(() => _account.RebindAsync(ct), ct);

    public Task SelectLicenseAsync(string id, CancellationToken ct) =>
        id == _account.SelectedLicenseId || _busy ? Task.CompletedTask
            : RunAsync(() => _account.SelectLicenseAsync(id, ct), ct);

    public Task LogoutAsync(CancellationToken ct) => RunAsync(async () =>
    {
        await _account.LogoutAsync(ct);
        // Local state is reset only after the service logout succeeds; on failure the dialog stays
        // signed in.
        _signedIn = false; _codeSent = false; _plan = null; _promoCode = "";
    }, ct);

    /// <summary>
    /// Runs outside RunAsync, so it sets the error without clearing the notice or touching the busy
    /// flag.
    /// </summary>
    public void PaymentViewError(string message)
    {
        Error = message;
        Changed();
    }

    private async Task RunAsync(Func<Task> action, CancellationToken ct)
    {
        // A call made while another run is active returns at once, so a second click is dropped
        // rather than queued.
        if (_busy) return;
        _busy = true; Error = Notice = "";
        Changed();
        try
        {
            await action();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (LicenseApiException ex)
        {
            Error = ex.Message;
        }
        catch (LicenseConnectionException ex)
        {
            Error = ex.Message;
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException)
        {
            Error = "Нет связи с сервером лицензий. Повторите попытку.";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Security.Cryptography.CryptographicException)
        {
            Error = ex.Message;
        }
        finally
        {
            // Choices are rebuilt and bindings notified after success and failure alike, so the
            // list matches the service state either way.
            SyncChoices();
            _busy = false;
            Changed();
        }
    }

    private void SyncChoices()
    {
        Licenses = [.. _account.Licenses.Select(l =>
        {
            // Expired entries without an expiry date are shown as never activated. Every other
            // status shows the expiry date, which formats as empty when absent.
            var status = l.Status switch { "expired" => l.ExpiresAt.HasValue ? "срок истёк" : "не активирована", _ => $"до {l.ExpiresAt:dd.MM.yyyy}" };
            // The device label falls back from hostname to OS name, and a license with no device
            // is shown as free.
            var device = l.Device is null ? "свободна" : string.IsNullOrWhiteSpace(l.Device.Hostname) ? l.Device.OS : l.Device.Hostname;
            return new LicenseChoice(l.Id, $"{l.Name} · {status} · {device}");
        })];
        // Null when the service's selected id matches none of the rebuilt choices.
        SelectedLicense = Licenses.FirstOrDefault(l => l.Id == _account.SelectedLicenseId);
    }

    private void Changed() => PropertyChanged?.Invoke(this, new(null));
}
