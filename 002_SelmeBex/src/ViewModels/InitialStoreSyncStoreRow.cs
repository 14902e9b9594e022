/*
 * Immutable record of one store's title, status text, progress value and loading flag.
 */
namespace SelmeBex.ViewModels;

public sealed record InitialStoreSyncStoreRow
{
    public required string Title { get; init; }
    public required string StatusText { get; init; }
    public required double ProgressValue { get; init; }
    public required bool IsLoading { get; init; }
}
