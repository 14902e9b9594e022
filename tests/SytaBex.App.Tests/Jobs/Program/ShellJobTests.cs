/*
 * Covers the shell's feedback form and tray behaviour. The feedback test fills a diagnostics
 * journal with one recorded exception and one failed sync status. It submits through a stub server
 * that first accepts and then answers 429 with an error body, and checks the request path, the
 * multipart body and the shown status. The tray test checks the autostart command format and
 * tray-launch detection, the update-install rule, and that Show does not throw when notification
 * registration fails.
 */
using System.Net;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Updates;
using SelmeBex.Services;
using SelmeBex.Services.Support;
using SelmeBex.Services.Synchronization;
using SelmeBex.ViewModels;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Jobs.Program;

public sealed class ShellJobTests
{
    /// <summary>Job 17: the message goes to the server with the diagnostics report; a refusal shows the server's words.</summary>
    [Fact]
    public async Task Feedback_SubmissionCarriesTheDiagnostics()
    {
        using var folder = new TempFolder();
        // The journal reads sync statuses from this service, so the failure marked below appears
        // in its report.
        var statuses = new ApiSynchronizationStatusService(new SyncDiagnostics(Path.Combine(folder.Path, "Diagnostics")));
        var journal = new AppDiagnosticsJournal(statuses);
        // What App records from an unobserved task, and a failed sync.
        journal.RecordException("Фоновая задача", new HttpRequestException("WB ответил 503"));
        statuses.MarkFailed(new StoreProfile { Id = "wb-1", Name = "Бета", Marketplace = MarketplaceKind.Wildberries }, "Продажи", DateTimeOffset.Now, "HTTP 401");
        var accepted = true;
        // The lambda captures accepted, so flipping it later switches the answer for the next
        // request.
        var server = new StubHttpHandler(_ => accepted
            ? StubHttpHandler.Json("{}")
            : StubHttpHandler.Json("""{"error":"Слишком много обращений."}""", HttpStatusCode.TooManyRequests));
        using var api = new FeedbackApiClient(new HttpClient(server), "https://feedback.example");
        var viewModel = new FeedbackViewModel(api, journal) { Message = "Не грузятся продажи", Email = "seller@example.com" };

        Assert.True(await viewModel.SubmitAsync());
        // Only one request so far; its body is recorded with it.
        var (request, body) = Assert.Single(server.Requests);
        Assert.Equal("https://feedback.example/api/v1/feedback", request.RequestUri!.ToString());
        Assert.Contains("[Фоновая задача] System.Net.Http.HttpRequestException: WB ответил 503", viewModel.Diagnostics);
        Assert.Contains("Бета / Продажи: Failed", viewModel.Diagnostics);
        // The diagnostics travel as a form part named diagnostics, alongside the message text.
        Assert.Contains("name=diagnostics", body);
        Assert.Contains(viewModel.Diagnostics, body);
        Assert.Contains("Не грузятся продажи", body);

        accepted = false;
        Assert.False(await viewModel.SubmitAsync());
        // On refusal, Status shows the error text from the server's body.
        Assert.Equal("Слишком много обращений.", viewModel.Status);
    }

    /// <summary>
    /// Job 18: the autostart entry starts the app in the tray; a ready update installs from the tray only while the
    /// window is hidden; without Windows notifications Show does nothing and the app goes on.
    /// </summary>
    [Fact]
    public void Tray_AutostartStartsInTray_UpdatesWaitForAHiddenWindow_NotificationsNeverBreakTheApp()
    {
        const string exe = @"C:\Program Files\SytaBex\SytaBex.App.exe";
        // FormatCommand trims the surrounding spaces, keeps the quoted path and appends
        // --start-in-tray.
        Assert.Equal($"\"{exe}\" --start-in-tray", WindowsStartupService.FormatCommand($" \"{exe}\" "));
        // The flag matches regardless of case. A lone flag as the only argument is not a tray
        // launch, because the first argument is taken as the executable path.
        Assert.True(WindowsStartupService.IsTrayLaunch([exe, "--Start-In-Tray"]));
        Assert.False(WindowsStartupService.IsTrayLaunch(["--start-in-tray"]));

        // Base case: the update is ready and not required, and the window has been hidden 10
        // minutes with the background idle. Each variation below changes one or more fields.
        var hidden = new TrayUpdateState(ReadyToInstall: true, Required: false, Attempted: false, WindowVisible: false,
            HiddenFor: TimeSpan.FromMinutes(10), BackgroundIdle: true, WaitingForIdle: TimeSpan.Zero);
        Assert.True(TrayUpdatePolicy.ShouldInstall(hidden));
        Assert.False(TrayUpdatePolicy.ShouldInstall(hidden with { WindowVisible = true }));
        // Nine minutes hidden does not qualify, while ten does.
        Assert.False(TrayUpdatePolicy.ShouldInstall(hidden with { HiddenFor = TimeSpan.FromMinutes(9) }));
        Assert.False(TrayUpdatePolicy.ShouldInstall(hidden with { BackgroundIdle = false }));
        // A required update installs even when hidden for zero time with the background busy, here
        // after five minutes spent waiting for idle.
        Assert.True(TrayUpdatePolicy.ShouldInstall(hidden with { Required = true, HiddenFor = TimeSpan.Zero, BackgroundIdle = false, WaitingForIdle = TimeSpan.FromMinutes(5) }));
        // A required update already attempted is not tried again.
        Assert.False(TrayUpdatePolicy.ShouldInstall(hidden with { Required = true, Attempted = true }));

        var notifications = new DesktopNotificationService();
        // Registration fails here, and the following Show must return without throwing.
        Assert.False(notifications.EnsureRegistered());
        notifications.Show("SytaBex работает в фоне", "Приложение свёрнуто в область уведомлений.");
    }
}
