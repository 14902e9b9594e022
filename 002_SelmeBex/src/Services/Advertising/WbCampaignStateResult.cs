/*
 * Holds an advertising campaign state result: a promotion campaign plus an optional warning
 * string, which defaults to empty.
 */
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Advertising;

public sealed record WbCampaignStateResult(
    PromotionCampaign Campaign,
    string Warning = "");
