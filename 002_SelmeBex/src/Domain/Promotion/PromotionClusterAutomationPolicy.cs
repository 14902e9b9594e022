namespace SelmeBex.Domain.Promotion;

/// <summary>Список фраз, которые семантический слой должен добавить в минус-фразы кампании.</summary>
public sealed record PromotionMinusQueryList
{
    public long CampaignId { get; init; }

    public long NmId { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a list built without queries is empty rather than null.
    /// </summary>
    public IReadOnlyCollection<string> Queries { get; init; } = Array.Empty<string>();
}

/// <summary>Список активных фраз и фраз, которые не должны заново попасть в автоплюс.</summary>
public sealed record PromotionClusterQueryList
{
    public long CampaignId { get; init; }

    public long NmId { get; init; }

    public IReadOnlyCollection<string> ActiveQueries { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Kept apart from ActiveQueries so these phrases are not re-added to automatic plus phrases.
    /// Like ActiveQueries, it defaults to empty.
    /// </summary>
    public IReadOnlyCollection<string> ExcludedQueries { get; init; } = Array.Empty<string>();
}

/// <summary>Изменение минус-фраз одного рекламного товара после порога кластера.</summary>
public sealed record PromotionClusterMinusChange
{
    public long CampaignId { get; init; }

    public long NmId { get; init; }

    public IReadOnlyCollection<string> Queries { get; init; } = Array.Empty<string>();
}

/// <summary>Решение cluster-адаптации без авторизованных .NET МП-вызовов.</summary>
public sealed record PromotionClusterAutomationDecision
{
    public IReadOnlyCollection<PromotionClusterMinusChange> Changes { get; init; } = Array.Empty<PromotionClusterMinusChange>();

    public int AddedMinusQueries { get; init; }

    public int RestoredPlusQueries { get; init; }

    public IReadOnlyCollection<string> ObservedClusterKeys { get; init; } = Array.Empty<string>();

    public bool SnapshotChanged { get; init; }

    /// <summary>
    /// Defaults to an empty string, not null.
    /// </summary>
    public string Summary { get; init; } = "";
}
