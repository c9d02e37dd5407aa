using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Dtos;

/// <summary>Response body of <c>getBatchList</c>.</summary>
internal sealed record AuthorizeNetBatchListWire(
    [property: JsonPropertyName("batchList")] IReadOnlyList<AuthorizeNetBatchWire> BatchList,
    [property: JsonPropertyName("messages")] AuthorizeNetMessagesWire? Messages = null);
