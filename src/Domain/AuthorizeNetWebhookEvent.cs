using System.Text.Json;

using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// What one Authorize.Net webhook delivery means to Hostpanel, reduced from the gateway's wire
/// format.
/// </summary>
/// <remarks>
/// The body is reduced to just the transaction id; everything else the gateway sent is discarded.
/// </remarks>
/// <param name="Kind">What the event is.</param>
/// <param name="TransactionId">
/// The gateway transaction the event concerns — set only for a payment event whose identifier is
/// well-formed.
/// </param>
internal sealed record AuthorizeNetWebhookEvent(AuthorizeNetWebhookEventKind Kind, string? TransactionId)
{
    private const string PaymentEventPrefix = "net.authorize.payment.";
    private const string TransactionEntity = "transaction";

    /// <summary>
    /// Reads a delivery body into an event.
    /// </summary>
    /// <returns>
    /// The event, or <c>null</c> when the body is not a JSON object — not a delivery the plugin can
    /// read. Valid JSON that is simply not a payment event yields an event of kind
    /// <see cref="AuthorizeNetWebhookEventKind.Other"/>.
    /// </returns>
    public static AuthorizeNetWebhookEvent? Read(ReadOnlyMemory<byte> body)
    {
        try
        {
            // An empty or malformed body makes Parse throw JsonException, which the catch turns
            // into null, the same result as a non-object root.
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var eventType = TextOf(root, "eventType");
            // Anything that parses but fails one of these checks is Other, not null, so it stays
            // distinct from an unreadable body. An entityName sent as a number never equals
            // "transaction".
            if (eventType is null || !eventType.StartsWith(PaymentEventPrefix, StringComparison.Ordinal) ||
                !root.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object ||
                TextOf(payload, "entityName") != TransactionEntity)
            {
                return new AuthorizeNetWebhookEvent(AuthorizeNetWebhookEventKind.Other, TransactionId: null);
            }

            // The transaction id is carried as `payload.id`.
            var transactionId = TextOf(payload, "id");
            // The event stays Payment even when the id fails validation; only TransactionId drops
            // to null, so callers must check it.
            return new AuthorizeNetWebhookEvent(
                AuthorizeNetWebhookEventKind.Payment,
                AuthorizeNetReferences.IsValidTransactionId(transactionId) ? transactionId : null);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The textual form of a JSON property, whatever the gateway chose to encode it as.</summary>
    /// <remarks>
    /// A value may arrive either as a string or as a bare JSON number; the number's raw text is
    /// used as is.
    /// </remarks>
    /// <param name="element">The JSON object the member belongs to.</param>
    /// <param name="name">The member's name.</param>
    /// <returns>The member's value as text; <c>null</c> when the member is absent or has no scalar form.</returns>
    private static string? TextOf(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var member))
        {
            return null;
        }

        // GetRawText keeps a number's digits as sent, e.g. 60012345678 stays "60012345678" with no
        // rounding. Booleans, nulls, objects and arrays give null.
        return member.ValueKind switch
        {
            JsonValueKind.String => member.GetString(),
            JsonValueKind.Number => member.GetRawText(),
            _ => null
        };
    }
}
