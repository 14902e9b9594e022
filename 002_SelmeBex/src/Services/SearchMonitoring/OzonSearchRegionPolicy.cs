/*
 * Pins search monitoring to one city and builds relative `commonDelivery` modal paths. One path
 * lists pickup points near fixed coordinates and one selects a pickup point. Both paths share a
 * map session id from `NewMapSessionId`. A pickup point id taken from a response body by
 * `ExtractPickupPointId` feeds the selection path. `ReadCity` and `IsExpectedCity` check whether a
 * JSON body reports `CityName` as the current location.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelmeBex.Services.SearchMonitoring
{
    public static partial class OzonSearchRegionPolicy
    {
        public const string CityName = "Москва";
        public const string Latitude = "55.7558000";
        public const string Longitude = "37.6173000";
        public const string SelectionQuerySuffix = "&__rr=1";

        /// <summary>
        /// Arguments are concatenated without URL encoding, so ids must already be URL-safe, as the
        /// GUID `D` format is.
        /// </summary>
        public static string BuildNearbyPickupPointsPath(string mapSessionId) =>
            "/modal/commonDelivery?available=t&lat=" + Latitude +
            "&long=" + Longitude + "&msid=" + mapSessionId +
            "&nfr=t&pid=3&pv=2&suggest=t&tab=pp";

        public static string BuildPickupPointSelectionPath(string mapSessionId, string pickupPointId) =>
            "/modal/commonDelivery?msid=" + mapSessionId +
            "&nfr=t&pid=7&pp=" + pickupPointId + "&pv=2&tab=pp";

        public static string NewMapSessionId() => Guid.NewGuid().ToString("D");

        /// <summary>
        /// Takes the digits after the first `pp=` anywhere in the body, so
        /// `...&amp;pp=12345&amp;pv=2` gives `12345`; a null body or no match gives null.
        /// </summary>
        public static string? ExtractPickupPointId(string? body)
        {
            Match match = PickupPointIdPattern().Match(body ?? string.Empty);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Reads `location.current.city`, checking the kind at each level. A blank body, malformed
        /// JSON or any mismatch gives null instead of throwing.
        /// </summary>
        public static string? ReadCity(string? body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(body);
                return document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("location", out JsonElement location) &&
                    location.ValueKind == JsonValueKind.Object &&
                    location.TryGetProperty("current", out JsonElement current) &&
                    current.ValueKind == JsonValueKind.Object &&
                    current.TryGetProperty("city", out JsonElement city) &&
                    city.ValueKind == JsonValueKind.String
                        ? city.GetString()
                        : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Trims the value and compares it ordinally, ignoring case; null never matches.
        /// </summary>
        public static bool IsExpectedCity(string? city) =>
            string.Equals(city?.Trim(), CityName, StringComparison.OrdinalIgnoreCase);

        [GeneratedRegex(@"pp=(\d+)")]
        private static partial Regex PickupPointIdPattern();
    }
}
