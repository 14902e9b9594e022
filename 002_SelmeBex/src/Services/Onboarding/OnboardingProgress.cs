namespace SelmeBex.Services.Onboarding;

/// <summary>
/// State of the general onboarding wizard.
/// </summary>
/// <param name="Completed">The completion marker.</param>
public sealed record OnboardingProgress(bool Completed = false);
