/*
 * Lets System.Text.Json read decimals from numbers, numeric strings or null, and writes them back
 * as invariant-culture strings.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api;

public sealed class FlexibleDecimalConverter : JsonConverter<decimal>
{
    public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number)
        {
            // Numbers that TryGetDecimal rejects go through double, and Convert.ToDecimal throws
            // OverflowException beyond decimal's range.
            return reader.TryGetDecimal(out var d) ? d : Convert.ToDecimal(reader.GetDouble());
        }

        if (reader.TokenType == JsonTokenType.String)
        {
            var str = reader.GetString();
            // Unparsable strings yield 0, and NumberStyles.Any treats the comma as a group
            // separator, so "12,5" reads as 125.
            return decimal.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
        }

        if (reader.TokenType == JsonTokenType.Null)
        {
            return 0m;
        }

        throw new JsonException($"Невозможно преобразовать {reader.TokenType} в decimal.");
    }

    public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
    }
}
