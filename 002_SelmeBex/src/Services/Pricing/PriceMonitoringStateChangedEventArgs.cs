/*
 * Carries a single PriceMonitoringState value; as a record, instances compare by that value.
 */
using SelmeBex.Domain.Pricing;

namespace SelmeBex.Services.Pricing;

public sealed record PriceMonitoringStateChangedEventArgs(PriceMonitoringState State);
