/*
 * Carries one Ozon advertising report's account, store, date range and campaigns; Uuid starts
 * null, and Kind defaults to CpcProducts.
 */
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Advertising;

public sealed record OzonPendingAdvertisingReport(
    string Account,
    string Organization,
    string StoreId,
    DateOnly From,
    DateOnly To,
    IReadOnlyList<string> CampaignIds,
    DateTimeOffset CreatedAt,
    string? Uuid = null,
    OzonAdvertisingReportKind Kind =
        OzonAdvertisingReportKind.CpcProducts);
