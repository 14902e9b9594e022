/*
 * Carries a supply id with two flags saying whether its details or its goods still need to be
 * fetched.
 */
namespace SelmeBex.Services.Supplies;

public sealed record PendingSupplyContent(long SupplyId, bool NeedsDetails, bool NeedsGoods);
