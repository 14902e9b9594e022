/*
 * Exposes the store count, loads onboarding progress and marks onboarding complete.
 */
namespace SelmeBex.Services.Onboarding;

public interface IOnboardingService
{
    int StoreCount { get; }

    Task<OnboardingProgress> LoadAsync();

    Task CompleteAsync();
}
