/*
 * Pairs a store id with an organization key; instances compare by both values.
 */
namespace SelmeBex.Services.Advertising;

public sealed record OzonReportScope(string StoreId, string OrganizationKey);
