using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Json;

/// <summary>Reads values Authorize.Net sends either as text or as numbers, always as text.</summary>
internal sealed class AuthorizeNetScalarTextConverter : JsonConverter<string>
{
    /// <inheritdoc />
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>

        reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString()!,
            JsonTokenType.Number => ReadNumber(ref reader),
            _ => throw new JsonException("A text or a number was expected."),
        };

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);

    /// <summary>Reads a number as the plain text of its digits.</summary>
    /// <param name="reader">The reader.</param>
    /// <returns>The digits of the number.</returns>
    private static string ReadNumber(ref Utf8JsonReader reader)
    {
        // The digits are kept exactly as they were sent, so an amount such as 12.33
        // reaches the money arithmetic instead of a rounded binary approximation.
        using var document = JsonDocument.ParseValue(ref reader);

        // GetRawText returns the token exactly as written, so 12.330 stays "12.330" and 1e2 stays
        // "1e2". Nothing is normalized, so callers receive whatever JSON number form was sent.
        return document.RootElement.GetRawText();
    }
}
