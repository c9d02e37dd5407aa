using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Dtos;

/// <summary>Minimal Batch object from getBatchList (<c>BatchId</c> only).</summary>
internal sealed record AuthorizeNetBatchWire(
    [property: JsonPropertyName("batchId")]
    [property: JsonConverter(typeof(Infrastructure.Json.AuthorizeNetScalarTextConverter))] string BatchId);
