using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Onboarding;

/// <summary>
/// Saved-store count and completion marker for the general wizard.
/// </summary>
public sealed class OnboardingService : IOnboardingService
{
    /// <summary>
    /// LoadAsync and CompleteAsync must name the same file, or completion is never read back.
    /// </summary>
    private readonly DurableAppDataStore _data;
    /// <summary>
    /// Called on every StoreCount read, so the count follows later changes.
    /// </summary>
    private readonly Func<int> _storeCount;

    /// <summary>
    /// Creates the service.
    /// </summary>
    public OnboardingService(DurableAppDataStore data, Func<int> storeCount)
    {
        _data = data;
        _storeCount = storeCount;
    }

    /// <inheritdoc />
    public int StoreCount => _storeCount();

    /// <inheritdoc />
    public Task<OnboardingProgress> LoadAsync() =>
        _data.ReadJsonAsync("onboarding-v1.json",
            () => new OnboardingProgress());

    /// <inheritdoc />
    public Task CompleteAsync() => _data.WriteJsonAsync(
        "onboarding-v1.json",
        new OnboardingProgress(true));
}
