namespace SelmeBex.Domain.Promotion;

/// <summary>Outcome of a batch campaign operation that may be partial.</summary>
public sealed record PromotionBulkOperationResult
{
    public int Requested { get; init; }
    public int Succeeded { get; init; }
    public IReadOnlyCollection<long> CreatedCampaignIds { get; init; } = [];
    public IReadOnlyCollection<string> Errors { get; init; } = [];

    /// <summary>
    /// Succeeded 3 of Requested 5 with two errors gives "Выполнено: 3 из 5; ошибок: 2.".
    /// </summary>
    public string Summary => $"Выполнено: {Succeeded:N0} из {Requested:N0}" + (Errors.Count > 0 ? $"; ошибок: {Errors.Count:N0}." : ".");
}
