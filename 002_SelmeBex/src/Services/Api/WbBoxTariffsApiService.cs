/*
 * Fetches Wildberries box warehouse tariffs for one date and turns each warehouse row into a
 * WbBoxTariff. LoadAsync sends an authorized GET and throws on a non-success status, adding the
 * response body to the message. It then walks response.data.warehouseList and parses every tariff
 * string through TryParseTariffValue. Rows without a name, or with neither a storage base nor a
 * delivery base, are dropped, and the rest are sorted by warehouse name.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using SelmeBex.Domain.UnitEconomics;
using System.Text.Json;
namespace SelmeBex.Services.Api
{
    public sealed class WbBoxTariffsApiService : IDisposable
    {
        private const string BoxTariffsUrl = "https://common-api.wildberries.ru/api/v1/tariffs/box";
        private readonly HttpClient _httpClient;
        /// <summary>
        /// True only when the constructor created the client itself, so Dispose leaves a
        /// caller-supplied client for its owner to dispose.
        /// </summary>
        private readonly bool _ownsHttpClient;
        public WbBoxTariffsApiService(HttpClient? httpClient = null)
        {
            _httpClient = httpClient ?? new();
            _ownsHttpClient = httpClient is null;
        }
        public async Task<IReadOnlyList<WbBoxTariff>> LoadAsync(
            string apiKey,
            DateOnly date,
            CancellationToken cancellationToken = default)
        {
            // Checked before any request is built, so a blank key never reaches the network.
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new InvalidOperationException("Для загрузки тарифов нужен API-токен Wildberries.");
            var uri = new Uri($"{BoxTariffsUrl}?date={date:yyyy-MM-dd}");
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // TryAddWithoutValidation sends the trimmed key as the raw header value, with no
            // scheme prefix required.
            request.Headers.TryAddWithoutValidation("Authorization", apiKey.Trim());
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // The body is read only on failure and is appended after a separator when
                // non-blank, so the exception carries the server's own explanation.
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new InvalidOperationException(
                    $"WB API тарифы коробов: {(int)response.StatusCode} {response.ReasonPhrase}" +
                    (string.IsNullOrWhiteSpace(body) ? "" : " · " + body));
            }
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            // A missing level, or a warehouseList that is not an array, yields an empty result
            // instead of an exception.
            if (!document.RootElement.TryGetProperty("response", out var responseElement)
                || !responseElement.TryGetProperty("data", out var dataElement)
                || !dataElement.TryGetProperty("warehouseList", out var warehouses)
                || warehouses.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<WbBoxTariff>();
            }
            var result = new List<WbBoxTariff>();
            foreach (var row in warehouses.EnumerateArray())
            {
                // Every field is read as text, so numeric and string JSON values both go through
                // the same lenient parser.
                var name = String(row, "warehouseName");
                var storageBase = TryParseTariffValue(String(row, "boxStorageBase"));
                var storageLiter = TryParseTariffValue(String(row, "boxStorageLiter"));
                var deliveryBase = TryParseTariffValue(String(row, "boxDeliveryMarketplaceBase"));
                var deliveryLiter = TryParseTariffValue(String(row, "boxDeliveryMarketplaceLiter"));
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                // A row is kept if either base value parsed. Missing storage values become 0,
                // while the delivery values stay null.
                if (!storageBase.HasValue
                    && !deliveryBase.HasValue)
                {
                    continue;
                }
                result.Add(new WbBoxTariff
                {
                    WarehouseName = name,
                    StorageBasePerDay = storageBase ?? 0,
                    StorageLiterPerDay = storageLiter ?? 0,
                    FbsDeliveryBase = deliveryBase,
                    FbsDeliveryLiter = deliveryLiter
                });
            }
            // The sort is case-insensitive in the current culture, and warehouses with the same
            // name are all kept.
            return result.OrderBy(tariff => tariff.WarehouseName, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }
        /// <summary>
        /// Trims the text, removes ordinary spaces, turns a decimal comma into a dot and parses it
        /// with the invariant culture. For example, " 1 234,5 " becomes "1234.5" and then 1234.5.
        /// Blank or unparsable text gives null.
        /// </summary>
        public static decimal? TryParseTariffValue(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var normalized = text.Trim().Replace(" ", "").Replace(',', '.');
            return decimal.TryParse(
                normalized,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var value)
                ? value
                : null;
        }
        /// <summary>
        /// JsonElement.ToString gives the raw text for numbers and the plain value for strings. A
        /// missing property gives "", which later maps to null or skips the row.
        /// </summary>
        private static string String(JsonElement row, string propertyName)
        {
            return row.TryGetProperty(propertyName, out var value)
                ? value.ToString()
                : "";
        }
        public void Dispose()
        {
            if (_ownsHttpClient)
                _httpClient.Dispose();
        }
    }
}
