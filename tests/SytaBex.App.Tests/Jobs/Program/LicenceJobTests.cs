/*
 * Walks the licence sign-in and onboarding flows against a licence server that refuses every
 * request, held by LicenceStandIn in the test folder. The first test requests an email code,
 * verifies it and asks for a trial. It checks each refusal and that access stays blocked with no
 * session file written. The second test shows the onboarding wizard stays pending and unable to
 * continue while access is closed, while a completion written through OnboardingService is read by
 * the next wizard.
 */
using SelmeBex.Services;
using SelmeBex.Services.Onboarding;
using SelmeBex.Services.Persistence;
using SelmeBex.ViewModels;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Jobs.Program;

public sealed class LicenceJobTests : TempFolderTest
{
    /// <summary>Job 14: sign-in, code, trial: each refused by the licence server, and access stays closed.</summary>
    [Fact]
    public async Task Licence_EverySignInStepIsRefusedAndAccessStaysClosed()
    {
        await using var licence = new LicenceStandIn(Folder);
        // The dispatcher argument runs each action inline, so state is settled right after each
        // await.
        using var access = new LicenseAccessViewModel(licence.Access, action => action());
        var dialog = new LicenseViewModel(licence.Account, onboarding: true);

        await access.CheckAsync();
        await dialog.InitializeAsync(default);
        dialog.Email = "seller@example.com";
        await dialog.SendCodeAsync(default);
        // A refused code request shows the server's refusal and keeps the code field hidden.
        Assert.Equal((LicenceStandIn.Refusal, false), (dialog.Error, dialog.ShowCode));
        dialog.Code = "123456";
        await dialog.VerifyAsync(default);
        // After a refused verification, the dialog shows the same refusal with the login step
        // visible.
        Assert.Equal((LicenceStandIn.Refusal, true), (dialog.Error, dialog.ShowLogin));
        Assert.False(await dialog.StartTrialAsync(default));
        Assert.Equal("Закрыть", dialog.CloseLabel);
        await access.CheckAsync();

        Assert.True(access.IsBlocked);
        Assert.Equal(("Лицензия не подтверждена", LicenceStandIn.Refusal), (access.Heading, access.Message));
        Assert.False(licence.CanRunWork);
        // Failed sign-in leaves no license-session.dat behind.
        Assert.False(File.Exists(Path.Combine(Folder, "license-session.dat")));
        // The verify call did reach the server.
        Assert.Contains(licence.Server.Requests, request => request.Request.RequestUri!.AbsolutePath == "/api/v1/auth/email/verify");
    }

    /// <summary>Job 15: with the gate closed the wizard cannot move on; completion, once saved, is read back by the next start.</summary>
    [Fact]
    public async Task Onboarding_StaysLockedBehindTheGateAndCompletionIsRemembered()
    {
        var data = new DurableAppDataStore(Path.Combine(Folder, "Data"));
        await using var licence = new LicenceStandIn(data.RootDirectory);
        using var access = new LicenseAccessViewModel(licence.Access, action => action());
        await access.CheckAsync();
        // Each call builds a fresh wizard over the same data folder, so a later wizard reads what
        // was saved before; the store count comes from the static catalog.
        OnboardingViewModel Wizard() => new(new OnboardingService(data, () => StoreCatalogService.GetStores().Count), access);

        using var first = Wizard();
        await first.InitializeAsync();
        await first.ContinueAsync();
        Assert.Equal((true, false), (first.IsPending, first.CanContinue));

        // The gate guards the wizard's steps; the service beneath records their completion.
        await new OnboardingService(data, () => 1).CompleteAsync();
        using var next = Wizard();
        await next.InitializeAsync();
        // The new wizard reads the saved completion and is no longer pending, while
        // CanUseApplication stays false with access still closed.
        Assert.False(next.IsPending);
        Assert.False(next.CanUseApplication);
    }
}
