using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Dtos;

/// <summary>Envelope that wraps a <see cref="AuthorizeNetTransactionResponseWire"/> in the <c>createTransaction</c> response.</summary>
internal sealed record AuthorizeNetCreateTransactionWire(
    [property: JsonPropertyName("transactionResponse")] AuthorizeNetTransactionResponseWire TransactionResponse,
    [property: JsonPropertyName("messages")] AuthorizeNetMessagesWire? Messages = null);
