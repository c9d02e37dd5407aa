using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Dtos;

/// <summary>Minimal <c>creditCard</c> projection.</summary>
internal sealed record AuthorizeNetCreditCardWire(
    [property: JsonPropertyName("cardNumber")] string? CardNumber,
    [property: JsonPropertyName("cardType")] string? CardType = null);
