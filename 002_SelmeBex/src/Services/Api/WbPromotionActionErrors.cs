/*
 * Turns a failed WB promotion HTTP response into a readable exception. EnsureSuccessAsync returns
 * silently on a success status; otherwise it reads the body and throws WbApiException with the
 * text built by Describe. Describe picks a Russian user-facing reason from the status code and
 * from keywords in the error detail, then appends that detail. ReadDetail supplies the detail: it
 * pulls message-like strings out of a JSON body through the recursive CollectMessages walk, keeps
 * plain text, and drops HTML or malformed JSON.
 */
using System.Net;
using System.Text.Json;

namespace SelmeBex.Services.Api;

internal static class WbPromotionActionErrors
{
    public static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        string operation,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        // The body is read only on failure, and it feeds both the keyword matching and the
        // appended WB detail.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        throw new WbApiException(Describe(response.StatusCode, body, operation));
    }

    internal static string Describe(HttpStatusCode status, string body, string operation)
    {
        var detail = ReadDetail(body);
        // Keywords are matched against a lower-cased copy so mixed-case API text still hits the
        // lower-case phrases, while the original detail is kept for display.
        var normalized = detail.ToLowerInvariant();
        // Arm order decides the reason: 401, 403, 429, 404 and any 5xx win over body keywords,
        // then the funds, status and campaign phrases are checked, and 422 applies only when none
        // of them matched. For example a 400 whose detail is "Insufficient funds" gets the funds
        // message, while a 401 with the same detail gets the token message.
        var reason = status switch
        {
            HttpStatusCode.Unauthorized => "WB отклонил API-токен магазина. Проверьте срок действия токена и доступ к категории «Продвижение».",
            HttpStatusCode.Forbidden => "WB запретил действие. Проверьте доступ токена к категории «Продвижение» и разрешение на изменение кампаний.",
            HttpStatusCode.TooManyRequests => "Превышен лимит запросов Wildberries. Подождите немного и повторите попытку.",
            HttpStatusCode.NotFound => "WB не нашёл кампанию или запрошенный метод. Проверьте кампанию в кабинете Wildberries.",
            _ when (int)status >= 500 => "Сервис рекламы Wildberries временно недоступен. Повторите попытку позже.",
            _ when ContainsAny(normalized,
                "insufficient funds", "insufficient balance", "insufficient budget",
                "not enough money", "not enough funds", "not enough balance",
                "not enough budget", "недостаточно средств", "недостаточно денег",
                "недостаточно бюджета")
                => operation.StartsWith("пополнении", StringComparison.Ordinal)
                    ? "Не хватает средств в выбранном источнике списания. Выберите другой источник или пополните счёт Wildberries."
                    : "Не хватает средств для запуска кампании. Пополните бюджет рекламной кампании в Wildberries и повторите запуск.",
            _ when ContainsAny(normalized,
                "invalid status", "incorrect status", "неверный статус", "недопустимый статус")
                => "Текущий статус кампании не допускает это действие. Проверьте статус в Wildberries и обновите список.",
            _ when ContainsAny(normalized,
                "invalid advert", "advert not found", "campaign not found", "invalid campaign")
                => "WB не нашёл доступную кампанию с этим ID. Проверьте её наличие и статус в кабинете магазина.",
            HttpStatusCode.UnprocessableEntity => "WB не изменил статус кампании. Проверьте условия запуска и статус в кабинете Wildberries.",
            _ => $"WB отклонил запрос при {operation} (HTTP {(int)status}).",
        };

        return detail.Length == 0 ? reason : $"{reason} Причина WB: {detail}";
    }

    /// <summary>
    /// The match is ordinal against lower-cased text, so callers must pass lower-case phrases.
    /// </summary>
    private static bool ContainsAny(string text, params string[] values)
        => values.Any(value => text.Contains(value, StringComparison.Ordinal));

    private static string ReadDetail(string body)
    {
        var text = body.Trim();
        // Empty bodies and bodies that look like HTML pages yield no detail.
        if (text.Length == 0 || text.StartsWith('<')) return "";

        try
        {
            using var document = JsonDocument.Parse(text);
            var texts = new List<string>();
            CollectMessages(document.RootElement, texts);
            // Duplicates are removed in first-seen order, so {"errors":["a","a"],"message":"b"}
            // becomes "a; b". JSON without any of the collected keys yields an empty string.
            text = string.Join("; ", texts.Distinct(StringComparer.Ordinal));
        }
        catch (JsonException)
        {
            // Text that starts like JSON but does not parse is dropped rather than shown raw,
            // while other non-JSON text falls through as plain detail.
            if (text.StartsWith('{') || text.StartsWith('[')) return "";
        }

        // Every whitespace run, including line breaks, becomes one space, and the result is capped
        // at 500 characters plus an ellipsis.
        text = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return text.Length <= 500 ? text : text[..500] + "…";
    }

    /// <summary>
    /// Gathers non-blank strings depth-first. A string is taken as is, arrays are walked item by
    /// item, and objects are entered only through the listed keys, compared case-insensitively.
    /// Numbers, booleans and other keys are ignored, so {"error":true} contributes nothing.
    /// </summary>
    private static void CollectMessages(JsonElement element, List<string> values)
    {
        if (element.ValueKind == JsonValueKind.String)
        {
            var value = element.GetString();
            if (!string.IsNullOrWhiteSpace(value)) values.Add(value);
            return;
        }

        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray()) CollectMessages(item, values);
            return;
        }

        if (element.ValueKind != JsonValueKind.Object) return;
        foreach (var property in element.EnumerateObject())
        {
            switch (property.Name.ToLowerInvariant())
            {
                case "error":
                case "errors":
                case "message":
                case "detail":
                case "details":
                case "title":
                    CollectMessages(property.Value, values);
                    break;
            }
        }
    }
}
