/*
 * Immutable positional record carrying a CampaignId and NmId pair, compared by value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api;

public sealed record PromotionKeywordStatisticsRequestItem(long CampaignId, long NmId);
