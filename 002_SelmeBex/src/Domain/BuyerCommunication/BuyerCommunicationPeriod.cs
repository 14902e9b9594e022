/*
 * Pairs two DateOnly values, From and To, with value equality.
 */
namespace SelmeBex.Domain.BuyerCommunication;

public readonly record struct BuyerCommunicationPeriod(DateOnly From, DateOnly To);
