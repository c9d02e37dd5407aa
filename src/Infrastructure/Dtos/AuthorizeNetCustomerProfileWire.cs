using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Dtos;

/// <summary>Response body of <c>getCustomerProfile</c> (outer envelope with <c>profile</c>).</summary>
internal sealed record AuthorizeNetCustomerProfileWire(
    [property: JsonPropertyName("profile")] AuthorizeNetCustomerProfileBodyWire? Profile,
    [property: JsonPropertyName("messages")] AuthorizeNetMessagesWire? Messages = null);
