/*
 * Wraps two WB seller API calls: depositing money into an advertising campaign budget, and paging
 * through all product cards to map them into supply cards. The deposit sends one POST and turns
 * every doubtful outcome into WbBudgetDepositUncertainException, so callers can tell "maybe
 * charged" from an ordinary error. Card loading walks a server cursor page by page through the
 * shared HTTP client, token helper and retry sender, and stops on an empty or short page.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelmeBex.Domain.Promotion;
using SelmeBex.Domain.SupplyExcel;

namespace SelmeBex.Services.Api;

public sealed record WbProductPriceUpdate
{
    public long NmId { get; init; }
    public decimal? BasePrice { get; init; }
    public decimal? DiscountPercent { get; init; }
}

public sealed record WbProductSizePriceUpdate
{
    public long NmId { get; init; }
    public long SizeId { get; init; }
    public decimal BasePrice { get; init; }
}

public sealed partial class WbApiClient : IDisposable
{
    public async Task<PromotionBudgetDepositResult> DepositPromotionCampaignBudgetAsync(
        string personalToken,
        long campaignId,
        PromotionBudgetDepositRequest request,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        ArgumentNullException.ThrowIfNull(request);
        if (campaignId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(campaignId));
        }
        if (request.AmountRubles <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request.AmountRubles));
        }
        var url = $"https://advert-api.wildberries.ru/adv/v1/budget/deposit?id={campaignId.ToString(CultureInfo.InvariantCulture)}";
        var payload = new PromotionBudgetDepositRequestDto
        {
            AmountRubles = request.AmountRubles,
            SourceType = (int)request.Source,
            ReturnBudget = true,
            CashbackRubles = request.CashbackRubles > 0 ? request.CashbackRubles : null,
            CashbackPercent = request.CashbackRubles > 0 ? request.CashbackPercent : null
        };
        var json = JsonSerializer.Serialize(payload, _jsonOptions);
        // Cancellation is checked before the try block, so a cancel here surfaces as a plain
        // OperationCanceledException while nothing has been sent yet.
        cancellationToken.ThrowIfCancellationRequested();
        using var message = CreateAuthorizedRequest(
            HttpMethod.Post,
            url,
            personalToken,
            new StringContent(json, Encoding.UTF8, "application/json"));
        try
        {
            // The request goes through SendAsync once, without the retry helper used for cards, so
            // a deposit is never repeated automatically.
            using var response = await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
            // A 5xx or 408 gives no proof that the deposit failed, so it is reported as uncertain
            // rather than as an error.
            if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout)
            {
                throw new WbBudgetDepositUncertainException();
            }
            await WbPromotionActionErrors.EnsureSuccessAsync(response, "пополнении бюджета рекламной кампании", cancellationToken)
                .ConfigureAwait(false);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var result = await JsonSerializer.DeserializeAsync<PromotionBudgetDepositResponseDto>(
                stream,
                _jsonOptions,
                cancellationToken).ConfigureAwait(false);
            var total = result?.TotalRubles;
            // A missing or negative total means success cannot be confirmed even after a 2xx
            // status, so it is treated as uncertain too.
            if (total is null || total < 0m)
            {
                throw new WbBudgetDepositUncertainException();
            }
            return new PromotionBudgetDepositResult { TotalRubles = total.Value };
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException)
        {
            // Once the request may have left, transport errors, cancellation and unreadable JSON
            // all become "uncertain".
            throw new WbBudgetDepositUncertainException();
        }
    }


    public async Task<IReadOnlyList<SupplyProductCard>> GetSupplyProductsAsync(
        string personalToken,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ValidateToken(personalToken);

        var cards = new List<SupplyProductCard>();
        // A blank updatedAt marks the first page, for which both cursor fields are sent as null.
        var updatedAt = "";
        var nmId = 0;
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);

        // The cap of 1000 pages of 100 bounds the load to 100,000 cards; on reaching it, the loop
        // ends and the cards gathered so far are returned without error.
        for (var page = 1; page <= 1000; page++)
        {
            progress?.Report($"Карточки WB: страница {page}, загружено {cards.Count:N0}…");

            var payload = JsonSerializer.Serialize(new ProductCardsRequest
            {
                Settings = new ProductCardsSettings
                {
                    Sort = new ProductCardsSort { Ascending = true },
                    Cursor = new ProductCardsCursorRequest
                    {
                        Limit = 100,
                        UpdatedAt = string.IsNullOrWhiteSpace(updatedAt) ? null : updatedAt,
                        NmId = string.IsNullOrWhiteSpace(updatedAt) ? null : nmId
                    },
                    Filter = new ProductCardsFilter { WithPhoto = -1 }
                }
            }, _jsonOptions);

            // The request is passed as a factory, so each send can build a fresh message and
            // content; an HttpRequestMessage cannot be sent twice.
            using var response = await SendWithRetryAsync(
                () => CreateAuthorizedRequest(
                    HttpMethod.Post,
                    ProductCardsUrl,
                    personalToken,
                    new StringContent(payload, Encoding.UTF8, "application/json")),
                progress,
                cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(response, "карточек товаров", cancellationToken).ConfigureAwait(false);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var materialized = await JsonSerializer.DeserializeAsync<ProductCardsResponse>(
                stream,
                _jsonOptions,
                cancellationToken).ConfigureAwait(false) ?? new ProductCardsResponse();
            if (materialized.Cards.Count == 0)
            {
                progress?.Report($"Карточки WB: загружено {cards.Count:N0}.");
                return cards;
            }
            cards.AddRange(materialized.Cards.Select(MapProductCard));
            // The limit is 100, so a total below it marks the last page; for example, 37 cards
            // ends the loop after adding them.
            if (materialized.Cursor.Total < 100)
            {
                progress?.Report($"Карточки WB: загружено {cards.Count:N0}.");
                return cards;
            }
            // UpdatedAt and NmId are joined with a newline so the pair can be checked as one key
            // in seenCursors.
            var nextCursor = $"{materialized.Cursor.UpdatedAt}\n{materialized.Cursor.NmId}";
            // This guards against an endless loop: a blank cursor, a pair seen before, or the same
            // updatedAt with an nmId that has not grown (say 5 after 5) all throw.
            if (string.IsNullOrWhiteSpace(materialized.Cursor.UpdatedAt)
                || !seenCursors.Add(nextCursor)
                || materialized.Cursor.UpdatedAt == updatedAt && materialized.Cursor.NmId <= nmId)
            {
                throw new WbApiException("WB вернул повторяющийся курсор при загрузке карточек товаров.");
            }
            updatedAt = materialized.Cursor.UpdatedAt;
            nmId = materialized.Cursor.NmId;
            // This pause between pages spaces out requests to the card endpoint.
            await Task.Delay(TimeSpan.FromMilliseconds(700), cancellationToken).ConfigureAwait(false);
        }
        progress?.Report($"Карточки WB: загружено {cards.Count:N0}.");
        return cards;
    }

}
