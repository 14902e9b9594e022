/*
 * Carries change flags, observed cluster keys and a status text from one automation run.
 */
namespace SelmeBex.Services.Advertising;

public sealed record WbSearchClusterAutomationResult
{
    public bool Changed { get; init; }
    public bool SnapshotChanged { get; init; }
    public IReadOnlyCollection<string> ObservedClusterKeys { get; init; } = Array.Empty<string>();
    public string Status { get; init; } = "";
}
