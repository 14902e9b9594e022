/*
 * Pairs a signal's machine key with its display caption.
 */
namespace SelmeBex.Domain.Operational;

public sealed record OperationalSignal(string Key, string Caption);
