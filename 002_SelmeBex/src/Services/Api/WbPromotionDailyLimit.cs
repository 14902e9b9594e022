/*
 * Immutable record of one advert's daily limit, today's spend, currency, carry-over and validity.
 */
using System.Net.Http;
using System.Text.Json;
namespace SelmeBex.Services.Api
{
    public sealed record WbPromotionDailyLimit(
        long AdvertId,
        bool Enabled,
        long DailyLimit,
        long SpentToday,
        string Currency,
        bool CarryOverEnabled,
        bool Valid,
        long RequiredLimit);
}
