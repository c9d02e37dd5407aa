using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Dtos;

/// <summary>Response body of <c>createCustomerProfileRequest</c>.</summary>
internal sealed record AuthorizeNetCustomerProfileIdWire(
    [property: JsonPropertyName("customerProfileId")]
    [property: JsonConverter(typeof(Infrastructure.Json.AuthorizeNetScalarTextConverter))] string CustomerProfileId,
    [property: JsonPropertyName("messages")] AuthorizeNetMessagesWire? Messages = null);
