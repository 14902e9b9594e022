/*
 * Holds one captured range of delivered sales, whose bounds and rows the delivered-sales merge
 * reads.
 */
namespace SelmeBex.Domain.Operational;

/// <summary>
/// A delivery-based sales snapshot.
/// </summary>
public sealed record OzonDeliverySnapshot
{
    /// <summary>
    /// Inclusive bounds: a day on From or To counts as covered.
    /// </summary>
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
    public DateTimeOffset CapturedAt { get; init; }
    public IReadOnlyList<OzonDeliveredSale> Sales { get; init; } = Array.Empty<OzonDeliveredSale>();
}
