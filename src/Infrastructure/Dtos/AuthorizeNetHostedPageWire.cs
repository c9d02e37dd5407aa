using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Dtos;

/// <summary>Wire shape for <c>getHostedPaymentPageRequest</c> response.</summary>
internal sealed record AuthorizeNetHostedPageWire(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("messages")] AuthorizeNetMessagesWire? Messages = null);
