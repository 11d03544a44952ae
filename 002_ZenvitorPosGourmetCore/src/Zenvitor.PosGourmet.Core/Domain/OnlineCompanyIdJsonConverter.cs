/*
 * Turns a JSON company id into a string whether it arrives as a string, an integer or null, and
 * writes it back as a JSON string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvitor.PosGourmet.Core.Domain;

public sealed class OnlineCompanyIdJsonConverter : JsonConverter<string>
{
    public override string Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        return reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString() ?? string.Empty,
            JsonTokenType.Number when reader.TryGetInt64(out var value)
                => value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            JsonTokenType.Null => string.Empty,
            _ => throw new JsonException("O CompanyId do pedido online não é válido.")
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        string value,
        JsonSerializerOptions options)
    {
        // A null value is written as an empty string, never as JSON null.
        writer.WriteStringValue(value ?? string.Empty);
    }
}
