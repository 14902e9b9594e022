using SelmeBex.Domain.Operational;

namespace SelmeBex.Services.Operational;

/// <summary>
/// Progress of one FBO or FBS Ozon delivery report for one store.
/// </summary>
public sealed record OzonDeliveryReportState
{
    /// <summary>Report code created by Ozon.</summary>
    public string? PendingCode { get; init; }

    /// <summary>UTC request time.</summary>
    public DateTimeOffset RequestedAt { get; init; }

    /// <summary>Successful import envelope.</summary>
    public OzonDeliverySnapshot? Snapshot { get; init; }
}
