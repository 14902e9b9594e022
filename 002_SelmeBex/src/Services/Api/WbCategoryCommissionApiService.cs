/*
 * Loads Wildberries category commission rates with an authorized GET and maps each entry of the
 * report array to a WbCategoryCommission. A non-success status throws with the status and body,
 * and a missing or non-array report yields an empty list. Percent rates become fractions clamped
 * to 0..1. Rows are filtered, deduplicated by subject id and sorted by DisplayName. The HttpClient
 * is disposed only when the service created it.
 */
using SelmeBex.Domain.Profitability;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
namespace SelmeBex.Services.Api
{
    public sealed class WbCategoryCommissionApiService : IDisposable
    {
        private static readonly Uri CommissionUri = new("https://common-api.wildberries.ru/api/v1/tariffs/commission?locale=ru");
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Set only when no client was passed in, so Dispose never disposes a caller's client.
        /// </summary>
        private readonly bool _ownsHttpClient;
        public WbCategoryCommissionApiService(HttpClient? httpClient = null)
        {
            _httpClient = httpClient ?? new();
            _ownsHttpClient = httpClient is null;
        }
        public async Task<IReadOnlyList<WbCategoryCommission>> LoadAsync(
            string apiKey,
            CancellationToken cancellationToken = default)
        {
            // Rejected before any request is sent, so a blank token never reaches the server.
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new InvalidOperationException("Для загрузки категорий нужен API-токен Wildberries.");
            using var request = new HttpRequestMessage(HttpMethod.Get, CommissionUri);
            request.Headers.TryAddWithoutValidation("Authorization", apiKey.Trim());
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // Read only for failures, so the exception text includes the server's reply when
                // one is given.
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new InvalidOperationException(
                    $"WB API комиссии: {(int)response.StatusCode} {response.ReasonPhrase}" +
                    (string.IsNullOrWhiteSpace(body) ? "" : " · " + body));
            }
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            // A response without a report array gives an empty list rather than an error.
            if (!document.RootElement.TryGetProperty("report", out var report)
                || report.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<WbCategoryCommission>();
            }
            // Filtering runs after mapping, so a missing or non-integer subjectID (mapped to 0) or
            // a blank name drops the row. Among rows sharing a subject id, the first in report
            // order wins.
            var categories = report
                .EnumerateArray()
                .Select(row => new WbCategoryCommission
                {
                    ParentId = Integer(row, "parentID"),
                    ParentName = String(row, "parentName"),
                    SubjectId = Integer(row, "subjectID"),
                    SubjectName = String(row, "subjectName"),
                    FbwCommissionRate = Rate(row, "kgvpMarketplace"),
                    FbsCommissionRate = Rate(row, "kgvpSupplier"),
                    FbsExpressCommissionRate = Rate(row, "kgvpSupplierExpress"),
                    PickupCommissionRate = Rate(row, "kgvpPickup")
                })
                .Where(row => row.SubjectId > 0 && !string.IsNullOrWhiteSpace(row.SubjectName))
                .GroupBy(row => row.SubjectId)
                .Select(group => group.First())
                .OrderBy(row => row.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            return categories;
        }
        /// <summary>
        /// Numeric tokens are read directly, and other tokens are cleaned of commas and spaces and
        /// then parsed. Examples: 15.5 gives 0.155, "12,5" gives 0.125, and 150 is clamped to 1.
        /// Missing or unparsable values give 0.
        /// </summary>
        private static decimal Rate(JsonElement row, string propertyName)
        {
            if (!row.TryGetProperty(propertyName, out var value))
                return 0m;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
                return Math.Clamp(number / 100m, 0m, 1m);
            var raw = value.ToString().Replace(',', '.').Replace(" ", "");
            if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out number))
                return 0m;
            return Math.Clamp(number / 100m, 0m, 1m);
        }
        /// <summary>
        /// Missing values, or values that do not fit TryGetInt32, become 0, which the subject
        /// filter relies on.
        /// </summary>
        private static int Integer(JsonElement row, string propertyName)
        {
            return row.TryGetProperty(propertyName, out var value) && value.TryGetInt32(out var number)
                ? number
                : 0;
        }
        private static string String(JsonElement row, string propertyName)
        {
            // A missing property or a JSON null gives an empty string.
            return row.TryGetProperty(propertyName, out var value) ? value.GetString() ?? "" : "";
        }
        public void Dispose()
        {
            if (_ownsHttpClient)
                _httpClient.Dispose();
        }
    }
}
