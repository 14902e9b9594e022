/*
 * Holds the email account session and performs each license-server operation: login, heartbeat,
 * trial, promo codes, payments, device rebinding, license selection and logout. Each public method
 * runs its private Core method through ExecuteAsync, which uses a single semaphore to let only one
 * operation at a time touch the session. Core methods call one another directly, which keeps them
 * inside the slot already held. Authenticated requests go through AuthorizedAsync, which refreshes
 * the tokens once when the server answers 401. A confirmed server answer marks the license
 * confirmed, saves the session through the store and reloads the seat list; CanUseApplication then
 * holds for 90 seconds.
 */
using System.Net;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelmeBex.Domain.Licensing;

namespace SelmeBex.Services.Licensing;

/// <summary>Клиентская сессия email-аккаунта и доступ к лицензии этого компьютера.</summary>
public sealed class LicenseAccountService
{
    private readonly LicenseApiClient _api;
    private readonly ILicenseSessionStore _store;
    private readonly LicenseDevice _device;
    /// <summary>
    /// Null until loaded from the store or set by login, and again after logout.
    /// </summary>
    private LicenseSession? _session;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Makes the store load happen once; login also sets it so a later restore keeps the fresh
    /// session instead of reloading the stored one.
    /// </summary>
    private bool _restored;
    private bool _confirmedOnline;
    /// <summary>
    /// Time of the last server confirmation, checked by CanUseApplication.
    /// </summary>
    private DateTimeOffset _confirmedAt;
    /// <summary>
    /// Capacity one; held for the whole of each public operation.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);

    public event EventHandler? StateChanged;
    public bool IsOffline { get; private set; }
    /// <summary>
    /// A confirmation older than 90 seconds closes access even if the policy allows work; the
    /// coordinator's one-minute checks normally renew it within that window.
    /// </summary>
    public bool CanUseApplication => (_clock.GetUtcNow() - _confirmedAt) < TimeSpan.FromSeconds(90)
        && LicenseAccessPolicy.AllowsWork(_confirmedOnline, License?.Status, License?.ExpiresAt, License?.DeviceConflict ?? false, _clock.GetUtcNow());
    /// <summary>
    /// Never true without a session, whatever the license says.
    /// </summary>
    public bool RequiresPayment => HasSession && LicenseAccessPolicy.RequiresPayment(License?.Status, License?.ExpiresAt, License?.DeviceConflict ?? false, _clock.GetUtcNow());
    public string AccessError { get; private set; } = "";
    public IReadOnlyList<LicenseSeat> Licenses { get; private set; } = Array.Empty<LicenseSeat>();

    public LicenseAccountService(LicenseApiClient api, ILicenseSessionStore store, LicenseDevice device, TimeProvider? clock = null)
    {
        _api = api; _store = store; _device = device; _clock = clock ?? TimeProvider.System;
    }

    public string Email => _session?.Email ?? "";
    public bool HasSession => !string.IsNullOrEmpty(_session?.RefreshToken);
    public bool HasPendingPayment => !string.IsNullOrEmpty(_session?.PaymentKey);
    public AccountLicense? License => _session?.License;
    public string? SelectedLicenseId => _session?.SelectedLicenseId;
    public Uri PaymentReturnUri => _api.PaymentReturnUri;
    public bool TestPayments { get; private set; }
    public bool IsPaymentReturn(string uri) => LicenseCheckoutPolicy.IsReturn(uri, PaymentReturnUri);
    public static Uri ConfirmationUri(LicensePayment payment) => LicenseCheckoutPolicy.ConfirmationUri(payment.ConfirmationUrl);

    private async Task RestoreCoreAsync(CancellationToken ct)
    {
        // Only the first restore reads the store; later ones use the session already in memory.
        if (!_restored) { _session = _store.Load(); _restored = true; }
        if (HasSession)
        {
            await ReloadCoreAsync(ct);
        }
        else
        {
            // Without a session only the plans are fetched, which also refreshes TestPayments, and
            // the confirmation and error are cleared.
            await PlanCoreAsync(ct);
            _confirmedOnline = false;
            AccessError = "";
            IsOffline = false;
        }
    }

    private Task<JsonElement> SendCodeCoreAsync(string email, CancellationToken ct)
        => _api.SendAsync<JsonElement>("auth/email/start", new { email = email.Trim() }, null, ct);

    private async Task LoginCoreAsync(string email, string code, CancellationToken ct)
    {
        var login = await _api.SendAsync<LicenseLogin>("auth/email/verify", new { email = email.Trim(), code = code.Trim(), device = _device }, null, ct);
        _restored = true;
        // The license returned by login becomes the selected one.
        _session = new LicenseSession { Email = login.User.Email, AccessToken = login.AccessToken,
            RefreshToken = login.RefreshToken, License = login.License,
            SelectedLicenseId = login.License.LicenseId };
        // The session is saved before the seat list loads, so a failing list request still leaves
        // the login persisted.
        ConfirmLicense(); Save(); await LoadLicensesAsync(ct);
    }

    private async Task<LicensePlan> PlanCoreAsync(CancellationToken ct)
    {
        var result = await _api.SendAsync<Plans>("plans", null, null, ct);
        TestPayments = result.PaymentTest;
        // Only the plan coded "year" is returned; if the server does not list it, this throws.
        return result.Items.FirstOrDefault(p => p.Code == "year") ?? throw new InvalidDataException("Годовой тариф временно недоступен.");
    }

    private async Task ReloadCoreAsync(CancellationToken ct)
    {
        try
        {
            var session = _session!;
            var updated = await AuthorizedAsync<AccountLicense>("license/heartbeat", new { device = _device, licenseId = SelectedLicenseId }, ct);
            session.License = updated;
        }
        catch (LicenseApiException exception) when (exception.Code == "device_conflict" && exception.License is { } conflicted)
        {
            _session!.License = conflicted;
        }
        var current = _session!;
        // An existing selection is kept; the license's id fills it only when none is set.
        current.SelectedLicenseId ??= (_session.License?.LicenseId);
        // Confirmation runs after a conflict too; the access policy gets the conflict flag and
        // decides from it.
        ConfirmLicense(); Save(); await LoadLicensesAsync(ct);
    }

    private async Task StartTrialCoreAsync(CancellationToken ct)
    {
        _session!.License = await AuthorizedAsync<AccountLicense>("license/trial", new { }, ct);
        _session.SelectedLicenseId = _session.License.LicenseId;
        // The id just assigned is checked: a non-empty id is selected on the server, otherwise a
        // plain heartbeat runs.
        if (SelectedLicenseId is { Length: > 0 } licenseId)
            await SelectLicenseCoreAsync(licenseId, ct);
        else await ReloadCoreAsync(ct);
    }

    private async Task<LicensePromoRedemption> RedeemPromoCoreAsync(string code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new InvalidOperationException("Введите промокод школы.");
        var result = await AuthorizedAsync<LicensePromoRedemption>("promo/redeem",
            new { code = code.Trim().ToUpperInvariant() }, ct);
        // The redemption counts only with Ok set, at least one month and a license id.
        if (!result.Ok || result.Months < 1 || string.IsNullOrEmpty(result.License.LicenseId))
            throw new InvalidDataException("Сервер не подтвердил активацию промокода. Обновите состояние лицензии.");
        _session!.License = result.License;
        _session.SelectedLicenseId = result.License.LicenseId;
        // Saved before selection so the new license stays stored even if the select request fails.
        Save(); await SelectLicenseCoreAsync(result.License.LicenseId, ct);
        return result;
    }

    private Task<LicensePayment> CreatePaymentCoreAsync(CancellationToken ct)
        => CreatePaymentCoreAsync("new", ct);

    private async Task<LicensePayment> CreatePaymentCoreAsync(string kind, CancellationToken ct)
    {
        if (_session is null) throw new InvalidOperationException("Сначала войдите по email.");
        if (kind is not ("new" or "renew")) throw new InvalidOperationException("Выберите покупку или продление.");
        // While a payment is pending, the stored key, kind and license id are reused and the kind
        // argument is ignored; e.g. a pending purchase stays a purchase when renewal is asked.
        if (!HasPendingPayment)
        {
            if (kind == "renew" && string.IsNullOrEmpty(SelectedLicenseId))
                throw new InvalidOperationException("Выберите лицензию для продления.");
            // A new GUID becomes the idempotency key, so repeating the request with it does not
            // create a second payment.
            _session.PaymentKey = Guid.NewGuid().ToString("D");
            _session.PaymentKind = kind;
            _session.PaymentLicenseId = kind == "renew" ? SelectedLicenseId : null;
        }
        // Saving before the request keeps the key if the request fails, so a retry sends the same
        // key.
        Save();
        var payment = await AuthorizedAsync<LicensePayment>(
            "pay/create", new { plan = "year", returnUrl = PaymentReturnUri.AbsoluteUri,
                idempotencyKey = _session.PaymentKey, objective = _session.PaymentKind ?? "",
                licenseId = _session.PaymentLicenseId }, ct);
        _session.PaymentId = payment.YookassaId;
        Save();
        return payment;
    }

    private async Task<string> CheckPaymentCoreAsync(CancellationToken ct)
    {
        // No payment id yet: a pending key means the create request did not finish, so it is sent
        // again with the stored key; with no pending key the result is "none".
        if (string.IsNullOrEmpty(_session?.PaymentId))
        {
            if (HasPendingPayment) await CreatePaymentCoreAsync(ct);
            else return "none";
        }
        var payment = await AuthorizedAsync<LicensePayment>("pay/status/" + Uri.EscapeDataString(_session!.PaymentId!), null, ct);
        // Succeeded and canceled are final, so the pending payment is cleared; other statuses keep
        // it for the next poll.
        if (payment.Status is "succeeded" or "canceled")
        {
            _session.PaymentKey = null; _session.PaymentId = null;
            _session.PaymentKind = null; _session.PaymentLicenseId = null; Save();
        }
        string? paidLicenseId;
        // The paid license is selected only when the current one is neither active nor trial, or
        // still needs payment.
        if (payment.Status == "succeeded" && (paidLicenseId = payment.LicenseId) is { Length: > 0 }
            && (License?.Status is not ("active" or "trial") || RequiresPayment))
            await SelectLicenseCoreAsync(paidLicenseId, ct);
        // A heartbeat runs after every status check to update the license.
        await ReloadCoreAsync(ct); return payment.Status;
    }

    private async Task RebindCoreAsync(CancellationToken ct)
    {
        var rebound = await AuthorizedAsync<LicenseLogin>("devices/unbind",
            new { licenseId = SelectedLicenseId }, ct);
        // Tokens are replaced only when the server returns both non-empty.
        if (rebound.AccessToken is { Length: > 0 } access && rebound.RefreshToken is { Length: > 0 } refresh)
        {
            _session!.AccessToken = access;
            _session.RefreshToken = refresh;
            Save();
        }
        if (SelectedLicenseId is { Length: > 0 } licenseId)
            await SelectLicenseCoreAsync(licenseId, ct);
        else await ReloadCoreAsync(ct);
    }

    private async Task LogoutCoreAsync(CancellationToken ct)
    {
        // The server logout runs first; if it throws, the local session and store are left as they
        // were.
        if (_session is not null) await _api.SendAsync<JsonElement>("auth/logout", new { refreshToken = _session.RefreshToken }, null, ct);
        _session = null; Licenses = Array.Empty<LicenseSeat>(); _store.Clear();
        _confirmedOnline = false; AccessError = ""; IsOffline = false;
    }

    private async Task SelectLicenseCoreAsync(string id, CancellationToken ct)
    {
        var update = await AuthorizedAsync<LicenseLogin>("licenses/select", new { licenseId = id,
            device = _device, refreshToken = _session!.RefreshToken }, ct);
        _session.AccessToken = update.AccessToken; _session.RefreshToken = update.RefreshToken;
        // Falls back to the requested id when the response has no license id.
        _session.License = update.License; _session.SelectedLicenseId = update.License.LicenseId ?? id;
        ConfirmLicense(); Save(); await LoadLicensesAsync(ct);
    }

    private async Task LoadLicensesAsync(CancellationToken ct)
        => Licenses = (await AuthorizedAsync<Seats>("licenses", null, ct)).Licenses;

    /// <summary>
    /// Needs a session. On 401 the tokens are refreshed and saved, and the request is repeated
    /// once; a failed refresh or a second failure propagates.
    /// </summary>
    private async Task<T> AuthorizedAsync<T>(string path, object? body, CancellationToken ct)
    {
        if (!HasSession) throw new InvalidOperationException("Сначала войдите по email.");
        try { return await _api.SendAsync<T>(path, body, _session!.AccessToken, ct); }
        catch (LicenseApiException exception) when (exception.Status == HttpStatusCode.Unauthorized)
        {
            var refreshed = await _api.SendAsync<LicenseLogin>("auth/refresh", new { refreshToken = _session!.RefreshToken }, null, ct);
            _session!.AccessToken = refreshed.AccessToken; _session.RefreshToken = refreshed.RefreshToken; Save();
            return await _api.SendAsync<T>(path, body, _session.AccessToken, ct);
        }
    }

    public Task RestoreAsync(CancellationToken ct) => ExecuteAsync(() => RestoreCoreAsync(ct), ct);
    public Task<JsonElement> SendCodeAsync(string email, CancellationToken ct) => ExecuteAsync(() => SendCodeCoreAsync(email, ct), ct);
    public Task LoginAsync(string email, string code, CancellationToken ct)
        => ExecuteAsync(() => LoginCoreAsync(email, code, ct), ct);
    public Task<LicensePlan> PlanAsync(CancellationToken ct) => ExecuteAsync(() => PlanCoreAsync(ct), ct);
    public Task ReloadAsync(CancellationToken ct) => ExecuteAsync(() => ReloadCoreAsync(ct), ct);
    public Task StartTrialAsync(CancellationToken ct) => ExecuteAsync(() => StartTrialCoreAsync(ct), ct);
    public Task<LicensePromoRedemption> RedeemPromoAsync(string code, CancellationToken ct)
        => ExecuteAsync(() => RedeemPromoCoreAsync(code, ct), ct);
    public Task<LicensePayment> CreatePaymentAsync(CancellationToken ct) => CreatePaymentAsync("new", ct);
    public Task<LicensePayment> CreatePaymentAsync(string kind, CancellationToken ct)
        => ExecuteAsync(() => CreatePaymentCoreAsync(kind, ct), ct);
    public Task<string> CheckPaymentAsync(CancellationToken ct) => ExecuteAsync(() => CheckPaymentCoreAsync(ct), ct);
    public Task RebindAsync(CancellationToken ct) => ExecuteAsync(() => RebindCoreAsync(ct), ct);
    public Task LogoutAsync(CancellationToken ct) => ExecuteAsync(() => LogoutCoreAsync(ct), ct);
    public Task SelectLicenseAsync(string id, CancellationToken ct) => ExecuteAsync(() => SelectLicenseCoreAsync(id, ct), ct);

    /// <summary>
    /// Clears the confirmation and takes its error message from LicenseConnectionException.
    /// </summary>
    public void ConnectionLost(bool offline)
    {
        _confirmedOnline = false;
        IsOffline = offline;
        AccessError = new LicenseConnectionException(offline).Message;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Clears the confirmation and stores the given message as the access error.
    /// </summary>
    public void VerificationFailed(string message)
    {
        _confirmedOnline = false;
        AccessError = message;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ConfirmLicense()
    {
        _confirmedOnline = true;
        _confirmedAt = _clock.GetUtcNow();
        AccessError = "";
        IsOffline = false;
    }
    /// <summary>
    /// Adapts a task with no result to the generic overload so both share one semaphore path.
    /// </summary>
    private async Task ExecuteAsync(Func<Task> operation, CancellationToken ct) => await ExecuteAsync(async () => { await operation(); return (object?)null; }, ct);
    private async Task<T> ExecuteAsync<T>(Func<Task<T>> operation, CancellationToken ct)
    {
        // Cancellation while waiting throws before the operation starts and without taking the
        // slot.
        await _operations.WaitAsync(ct);
        try { return await operation(); }
        finally { _operations.Release(); }
    }
    /// <summary>
    /// Does nothing when there is no session.
    /// </summary>
    private void Save() { if (_session is not null) _store.Save(_session); }

    private sealed class Seats
    {
        public List<LicenseSeat> Licenses { get; set; } = new();
    }

    private sealed class Plans
    {
        /// <summary>
        /// Maps the JSON "plans" array.
        /// </summary>
        [JsonPropertyName("plans")] public List<LicensePlan> Items { get; set; } = new();
        public bool PaymentTest { get; set; }
    }
}
